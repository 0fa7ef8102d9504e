/*
 * Raises smelter ore and fuel limits by the inventory stack multiplier setting. A transpiler
 * replaces every read of the m_maxOre and m_maxFuel fields in the station's add, hover and
 * item-use methods with calls to Ore and Fuel. Those return the scaled limit only when the local
 * peer owns the station, or when the current owner matches the id that OwnerMarker stamped into
 * the station's ZDO. In every other case they return the native field value.
 */
using HarmonyLib;
using CyriBex.Core;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;

namespace CyriBex.Crafting;

internal static class SmelterCapacity
{
    /// <summary>
    /// ZDO key where the owning peer records its own id, so that non-owners can compare it with the
    /// current owner.
    /// </summary>
    private static readonly int OwnerKey = "cyribex.crafting.smelter.capacity_owner".GetStableHashCode();
    private static Setting<float> _multiplier;
    private static int _revision = -1;

    private static float? Multiplier
    {
        get
        {
            // The setting is looked up again after each module revision change.
            if (_revision != ModuleSetParity.ModuleRevision)
            {
                _revision = ModuleSetParity.ModuleRevision;
                _multiplier = Settings.Find("inventory.stack_multiplier") as Setting<float>;
            }
            // A connected client gets null until the server has supplied a value, which leaves it
            // on native limits.
            if (ZNet.instance != null && !ZNet.instance.IsServer() && _multiplier?.ServerHasValue != true)
            {
                return null;
            }
            return _multiplier?.Value;
        }
    }

    [HarmonyPatch]
    private static class OwnerMarker
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.Awake));
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.UpdateSmelter));
        }

        private static void Postfix(Smelter __instance)
        {
            var view = __instance.m_nview;
            // Only the owner writes the stamp, and only when it differs from the current owner id.
            if (view == null || !view.IsOwner()) return;
            var zdo = view.GetZDO();
            long owner = zdo.GetOwner();
            if (owner != zdo.GetLong(OwnerKey, 0)) zdo.Set(OwnerKey, owner);
        }
    }

    private static bool SupportsCapacity(Smelter station)
    {
        var view = station.m_nview;
        var zdo = view?.GetZDO();
        return zdo != null && SmelterFillRules.SupportsCapacity(
            view.IsOwner(), zdo.GetOwner(), zdo.GetLong(OwnerKey, 0));
    }

    internal static int Ore(Smelter station) => SupportsCapacity(station)
        ? SmelterFillRules.Capacity(station.m_maxOre, Multiplier) : station.m_maxOre;

    /// <summary>
    /// The scaled fuel limit is also passed through Everlit.SmelterFuelCapacity.
    /// </summary>
    internal static int Fuel(Smelter station) => SupportsCapacity(station)
        ? Everlit.SmelterFuelCapacity(
            station, SmelterFillRules.Capacity(station.m_maxFuel, Multiplier))
        : station.m_maxFuel;

    [HarmonyPatch]
    private static class NativeLimits
    {
        private static IEnumerable<MethodBase> TargetMethods()
        {
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnAddOre));
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnAddFuel));
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverAddOre));
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.OnHoverAddFuel));
            yield return AccessTools.Method(typeof(Smelter), nameof(Smelter.CanUseItems));
        }

        /// <summary>
        /// An ldfld of a limit field consumes the Smelter reference and pushes an int. A static
        /// call to Ore or Fuel has the same stack shape, so the opcode and operand can be swapped
        /// in place.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var ore = AccessTools.Field(typeof(Smelter), nameof(Smelter.m_maxOre));
            var fuel = AccessTools.Field(typeof(Smelter), nameof(Smelter.m_maxFuel));
            var oreCapacity = AccessTools.Method(typeof(SmelterCapacity), nameof(Ore));
            var fuelCapacity = AccessTools.Method(typeof(SmelterCapacity), nameof(Fuel));
            foreach (var instruction in instructions)
            {
                if (instruction.LoadsField(ore))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = oreCapacity;
                }
                else if (instruction.LoadsField(fuel))
                {
                    instruction.opcode = OpCodes.Call;
                    instruction.operand = fuelCapacity;
                }
                yield return instruction;
            }
        }
    }

    internal static void Init(Harmony harmony)
    {
        harmony.PatchAll(typeof(NativeLimits));
        harmony.PatchAll(typeof(OwnerMarker));
        // The ledger reset drops the cached setting and revision, so the next read looks the
        // setting up again.
        Ledger.Add("crafting stack multiplier reference", () =>
        {
            _revision = -1;
            _multiplier = null;
        });
    }
}
