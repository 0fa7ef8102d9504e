using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using CyriBex.Core;
using CyriBex.Crafting;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting {
    /// <summary>
    /// The Everlit idea. Fuel is not a stock the player spends:
    /// while the switch is on and the station qualifies, an infinite-fuel patch
    /// is presented around the native update and burn checks. The station's fuel
    /// field is not written at all, so preview and native code always observe the
    /// stock station while everlit is active. End the update, and the native
    /// value is what it always was.
    /// </summary>
    public static class Everlit {
        /// <summary>Everlit's single enabling switch (the feature switch).</summary>
        internal static Setting<bool> Switch => _on;
        private static Setting<bool> _on;
        private static readonly Dictionary<EverlitRules.Kind, Setting<bool>> Categories
            = new Dictionary<EverlitRules.Kind, Setting<bool>>();
        private static readonly Dictionary<EverlitRules.Kind, Setting<float>> Capacities
            = new Dictionary<EverlitRules.Kind, Setting<float>>();
        private static Setting<bool> _wardOnly, _smoke, _diagnostics;
        private static Setting<string> _scope, _leave;
        private static string _leaveText;
        private static HashSet<string> _leftAlone;

        /// <summary>
        /// One record per station: the native capacity and hit cost to restore, the next
        /// diagnostics log time, and the cached keep decision with the time it was made.
        /// </summary>
        private sealed class NativeCapacity {
            internal float Fuel;
            internal float NextLog;
            internal float FuelPerDamage;
            internal bool Keeps;
            internal float KeepsFrom = float.NegativeInfinity;
        }
        // The shield's protection gate fires once per edge of EACH SIDE of every protected
        // piece in range, up to 128 a tick, and Keeps walks the procedural ward list: once
        // per frame has to do instead.
        private static ConditionalWeakTable<Component, NativeCapacity> Native = new ConditionalWeakTable<Component, NativeCapacity>();
        /// <summary>
        /// ConditionalWeakTable cannot be enumerated here, so this list is what lets LedgerState
        /// find the stations whose fields were changed. Weak references keep it from holding
        /// stations alive.
        /// </summary>
        private static readonly List<WeakReference> Changed = new List<WeakReference>();
        private static int _pruneAt = EverlitRules.PruneStart;

        // Ledger members.
        private static void LedgerState() {
            foreach (var weak in Changed) {
                var station = weak.Target as Component;
                NativeCapacity native;
                // Unity's null check catches both a collected target and a Unity object that was
                // destroyed but not yet collected.
                if (station != null
                    && Native.TryGetValue(station, out native)) {
                    SetCapacity(station, native.Fuel);
                    if (station is ShieldGenerator generator) generator.m_fuelPerDamage = native.FuelPerDamage;
                }
            }
            Changed.Clear();
            // Restoring has to come before the table is dropped, since the table holds the native
            // values. ConditionalWeakTable has no Clear on this framework, so a fresh table
            // replaces it.
            Native = new ConditionalWeakTable<Component, NativeCapacity>();
            Categories.Clear();
            Capacities.Clear();
            _leaveText = null; _leftAlone = null;
            _pruneAt = EverlitRules.PruneStart;
            _unfuelled = null;
            // With the settings null, Keeps and KeepsNow return false until Init runs again, so
            // every patch falls back to stock behaviour.
            _on = null; _scope = null; _leave = null; _wardOnly = null; _smoke = null; _diagnostics = null;
        }

        public static void Init(SettingsPage page) {
            page.Fold("Everlit");
            _on = page.Toggle("everlit", "Everlit", false, SettingPolicy.Synced, false);
            _scope = page.Choice("everlit_scope", "Everlit scope", "All", EverlitRules.Scopes, SettingPolicy.Synced, true);
            _leave = page.Text("everlit_leave", "Everlit leaves alone", "", SettingPolicy.Synced, true);
            _wardOnly = page.Toggle("everlit_ward_only", "Everlit inside wards only", false, SettingPolicy.Synced, true);
            _smoke = page.Toggle("everlit_smoke_choke", "Smoke chokes Everlit fires", true, SettingPolicy.Synced, true);
            _diagnostics = page.Toggle("everlit_diagnostics", "Everlit diagnostics",
                                       false, SettingPolicy.Local, true);

            // Every boost category is off until the person opens it.
            Categories[EverlitRules.Kind.Smelter] = page.Toggle("everlit_smelters",
                                                                "Everlit smelters", false, SettingPolicy.Synced, true);
            Categories[EverlitRules.Kind.BlastFurnace] = page.Toggle("everlit_blast_furnaces",
                                                                     "Everlit blast furnaces", false, SettingPolicy.Synced, true);
            Categories[EverlitRules.Kind.Shield] = page.Toggle("everlit_shields",
                                                               "Everlit shield generators", false, SettingPolicy.Synced, true);

            // The native capacities: the boosted value is
            // derived from the native one, and the defaults change nothing.
            Capacities[EverlitRules.Kind.Torch] = page.Slider("everlit_torches_capacity", "Torch fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.Fire] = page.Slider("everlit_fires_capacity", "Fire fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.HotTub] = page.Slider("everlit_hot_tubs_capacity", "Hot tub fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.Oven] = page.Slider("everlit_ovens_capacity", "Oven fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.Refinery] = page.Slider("everlit_refineries_capacity", "Refinery fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.Smelter] = page.Slider("everlit_smelters_capacity", "Smelter fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.BlastFurnace] = page.Slider("everlit_blast_furnaces_capacity", "Blast furnace fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.Shield] = page.Slider("everlit_shields_capacity", "Shield fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            Capacities[EverlitRules.Kind.FrostFoundry] = page.Slider("everlit_frost_foundries_capacity", "Frost foundry fuel capacity", 0f, 0f, 1000f, 1f, SettingPolicy.Synced, true);
            // Zero, the default for every kind, is shown as Native.
            foreach (Setting<float> capacity in Capacities.Values) page.LabelZero(capacity, "Native");
            page.Fold(null);

            var harmony = new Harmony("miteren.cyribex.crafting.everlit");
            harmony.PatchAll(typeof(Patches));
            InstallVisual(harmony, typeof(VisualPatch), "UpdateVisual");
            InstallVisual(harmony, typeof(MovePatch), "Update");
            LedgerTrack.Patch(harmony, "crafting everlit");
            Ledger.Add("crafting everlit state", LedgerState);
        }

        /// <summary>The station's kind: a fireplace's from its prefab, any other station's from the rules.</summary>
        private static EverlitRules.Kind Kind(Component station) {
            string prefab = Utils.GetPrefabName(station.gameObject);
            return EverlitRules.StationKind(prefab, station is Fireplace
                ? EverlitRules.FireplaceKind(prefab) : EverlitRules.Kind.Other);
        }

        private static bool CategoryOn(EverlitRules.Kind kind) {
            Setting<bool> setting;
            // A kind with its own toggle follows it. Among kinds without one, the six listed are
            // always allowed and any other kind, Other included, never is.
            if (Categories.TryGetValue(kind, out setting)) return setting != null && setting.Value;
            return kind == EverlitRules.Kind.Torch || kind == EverlitRules.Kind.Fire
                || kind == EverlitRules.Kind.HotTub || kind == EverlitRules.Kind.Oven
                || kind == EverlitRules.Kind.Refinery || kind == EverlitRules.Kind.FrostFoundry;
        }

        /// <summary>Is this station kept fed under the current settings.</summary>
        internal static bool Keeps(Component station) {
            if (_on == null || station == null) return false;
            var fp = station as Fireplace;
            if (fp != null && fp.m_infiniteFuel) return false;  // Mistlands matrons already run on magic
            var piece = station.GetComponent<Piece>();
            if (piece == null) return false;
            // The list is parsed again only when the text changes.
            if (_leftAlone == null || _leaveText != _leave.Value) {
                _leaveText = _leave.Value;
                _leftAlone = EverlitRules.ParseLeave(_leaveText);
            }
            var prefab = Utils.GetPrefabName(station.gameObject);
            if (!EverlitRules.Keeps(_on.Value, _scope.Value, prefab, piece.IsPlacedByPlayer(),
                                    _leftAlone)) return false;
            return EverlitRules.Allows(_on.Value, CategoryOn(Kind(station)),
                _wardOnly.Value, !_wardOnly.Value || InWard(station.transform.position));
        }

        private static bool InWard(Vector3 position) {
            foreach (var area in PrivateArea.m_allAreas) {
                if (area != null && area.IsEnabled()
                        && area.m_ownerFaction == Character.Faction.Players && area.IsInside(position, 0f))
                    return true;
            }
            return false;
        }

        private static bool Owned(Component station) {
            var view = station == null
                ? null : station.GetComponent<ZNetView>();
            return view != null && view.IsValid() && view.GetZDO() != null && view.IsOwner();
        }

        /// <summary>Fuel space: the station's native fuel capacity.</summary>
        private static float FuelCapacity(Component station) {
            // Any other component has no fuel space and reads as 0.
            if (station is Fireplace fp) return fp.m_maxFuel;
            if (station is Smelter sm) return sm.m_maxFuel;
            if (station is CookingStation cs) return cs.m_maxFuel;
            var sg = station as ShieldGenerator;
            return sg != null ? sg.m_maxFuel : 0f;
        }

        private static void SetCapacity(Component station, float value) {
            var fp = station as Fireplace;
            if (fp != null) fp.m_maxFuel = value;
            else {
                var cs = station as CookingStation;
                // The int field truncates: a derived 12.9 is stored as 12.
                if (cs != null) cs.m_maxFuel = (int)value;
                else {
                    var sg = station as ShieldGenerator;
                    if (sg != null) sg.m_maxFuel = (int)value;
                }
            }
        }

        private static NativeCapacity Record(Component station) {
            NativeCapacity recorded;
            if (Native.TryGetValue(station, out recorded)) return recorded;
            recorded = new NativeCapacity { Fuel = FuelCapacity(station) };
            var shield = station as ShieldGenerator;
            recorded.FuelPerDamage = shield != null ? shield.m_fuelPerDamage : 0f;
            Native.Add(station, recorded);
            // Dead references are swept only when the count reaches the threshold. The next
            // threshold is taken from the survivors, so the sweep does not run for every new
            // station.
            if (EverlitRules.PruneDue(Changed.Count, _pruneAt)) {
                Changed.RemoveAll(weak => { var s = weak.Target as Component;
                                            return s == null; });
                _pruneAt = EverlitRules.NextPrune(Changed.Count);
            }
            Changed.Add(new WeakReference(station));
            return recorded;
        }
        private static bool KeepsNow(Component station) {
            if (_on == null || station == null) return false;
            var view = station.GetComponent<ZNetView>();
            // A station without a valid ZDO is never kept by the update patches.
            if (view == null || !view.IsValid() || view.GetZDO() == null) return false;
            // Record runs before any capacity is written, so the first value it captures is the
            // stock field. Once a boosted value sits in the field, this entry holds the only copy
            // of the native one.
            var native = Record(station);
            float now = Time.time;
            // KeepsFrom starts at negative infinity, so a new record is never taken as current.
            if (EverlitRules.Fresh(now, native.KeepsFrom)) return native.Keeps;
            native.Keeps = Keeps(station);
            native.KeepsFrom = now;
            return native.Keeps;
        }
        private static void Prepare(Component station) {
            var view = station == null
                ? null : station.GetComponent<ZNetView>();
            if (view == null || !view.IsValid() || view.GetZDO() == null) return;
            var native = Record(station);
            // Prepare always asks Keeps afresh and stamps the time, so later KeepsNow calls in the
            // same frame reuse this answer.
            bool keeps = Keeps(station);
            native.Keeps = keeps;
            native.KeepsFrom = Time.time;
            // SetCapacity has no smelter branch; a smelter's capacity is swapped around
            // UpdateSmelter and IsActive instead. Writing on every update means a station that
            // stops being kept gets its native capacity back, because Capacity then returns it.
            if (!(station is Smelter)) SetCapacity(station, Capacity(station, keeps, native.Fuel));
            if (EverlitRules.LogDue(_diagnostics != null && _diagnostics.Value, Time.unscaledTime,
                                    ref native.NextLog)) {
                MwLog.Info("Everlit " + Utils.GetPrefabName(station.gameObject) + " "
                    + view.GetZDO().m_uid.ToString() + " owner=" + view.IsOwner() + " keeps=" + keeps
                    + " capacity=" + ((station as Smelter) != null ? SmelterCapacity.Fuel(station as Smelter) : FuelCapacity(station)));
            }
        }
        private static float Capacity(Component station, bool keeps, float native) {
            Setting<float> setting;
            // Kinds without a capacity slider, Other among them, keep the native value.
            if (!keeps || !Capacities.TryGetValue(Kind(station), out setting)) return native;
            return EverlitRules.Capacity(setting.Value, native);
        }

        // The two sites the prefix cannot reach: the keep decision
        // between the prefixed fuel check and the fuel use, and the smelter's fuel
        // preview which recomputes the same count and needs the same number.
        internal static int SmelterFuelCapacity(Smelter station, int native) { return (int)Capacity(station, Keeps(station), native); }
        /// <summary>
        /// When m_useFuel is false, KeepsNow is never called, so no record is made for that
        /// station.
        /// </summary>
        private static float CookingDecisionFuel(CookingStation station) { return EverlitRules.CookingFuel(station.m_useFuel && KeepsNow(station), station.GetFuel()); }
        /// <summary>Oven visuals only (`UpdateVisual`), reached through `VisualPatch`.</summary>
        private static float CookingVisualFuel(CookingStation station, bool cooking) { return EverlitRules.CookingFuel(cooking && station.m_useFuel && KeepsNow(station), station.GetFuel()); }
        // Stands in for the one fuel write in `RPC_Attack`: a kept station does not spend.
        private static void ShieldAttackFuel(ShieldGenerator station, float fuel) { if (!Keeps(station)) station.SetFuel(fuel); }

        /// <summary>
        /// The hover text also says whether the station is kept:
        /// written after the station's own text.
        /// </summary>
        private static void Hover(Component station, ref string text) {
            var line = EverlitRules.HoverLine(Keeps(station));
            if (line.Length > 0) text = text + "\n" + line;
        }

        // `Describe` is here so the diagnostics voice can ask for it
        // (the console commands stay in the shell).
        internal static string Describe(Fireplace fireplace) {
            var prefab = Utils.GetPrefabName(fireplace.gameObject);
            // The stored ZDO fuel is read directly rather than through a getter.
            float fuel = fireplace.m_nview.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
            var flames = fireplace.m_enabledObject != null
                ? fireplace.m_enabledObject.activeSelf.ToString() : "n/a";
            return prefab + " kind=" + EverlitRules.KindOf(prefab) + " fuel=" + fuel.ToString("0.0") + "/"
                + fireplace.m_maxFuel.ToString("0") + " keeps=" + Keeps(fireplace) + " lit=" + fireplace.IsBurning() + " flames=" + flames;
        }
        internal static string Describe(Smelter smelter) {
            var prefab = Utils.GetPrefabName(smelter.gameObject);
            var flames = smelter.m_enabledObject != null
                ? smelter.m_enabledObject.activeSelf.ToString() : "n/a";
            return prefab + " kind=" + Kind(smelter) + " fuel=" + smelter.GetFuel().ToString("0.0") + "/" + SmelterCapacity.Fuel(smelter).ToString("0")
                + " keeps=" + Keeps(smelter) + " lit=" + smelter.IsActive() + " flames=" + flames;
        }
        internal static void Age(Fireplace fireplace, double seconds) {
            // Only the owner writes the ZDO; on any other peer the call does nothing.
            if (!Owned(fireplace)) return;
            var time = ZNet.instance.GetTime();
            // DateTime ticks are 100 ns, so 90 seconds is 900,000,000 ticks. Zero or negative ages
            // change nothing. An age longer than the whole current time sets the last time to tick
            // zero, and Math.Max keeps the result from going negative.
            long delta = seconds <= 0d ? 0L : seconds >= time.Ticks / 1e7 ? time.Ticks : (long)(seconds * 1e7);
            fireplace.m_nview.GetZDO().Set(ZDOVars.s_lastTime, new DateTime(Math.Max(0L, time.Ticks - delta)).Ticks);
        }

        private static class Patches {
            // `UpdateFireplace` consumes fuel only while `populatedNearby` is true and
            // spawns fuel-out treasure when the original counter reaches zero.  Wrapping
            // the entire native call is therefore safer than replacing the decrement:
            // distant Hearths, torches and Braziers keep precisely the stock rhythm.
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
            [HarmonyPrefix] private static void Fire(Fireplace __instance, out bool __state) {
                __state = false;
                Prepare(__instance);
                // Prepare runs first, so the capacity is set even for a fire that ends up not
                // kept.
                if (__instance.m_infiniteFuel || !KeepsNow(__instance)) return;
                // The finalizer clears only a flag this prefix set. A nested IsBurning inside
                // UpdateFireplace finds m_infiniteFuel already true, leaves __state false, and so
                // does not clear it early.
                __state = true; __instance.m_infiniteFuel = true;
            }
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.UpdateFireplace))]
            [HarmonyFinalizer]
            private static void FireDone(Fireplace __instance, bool __state) {
                if (__state) __instance.m_infiniteFuel = false;
            }

            // `FireplaceUpdate` has one native flame-light side effect before its
            // gating block: when `IsBurning()` is false, `UpdateFuel(dt)` runs.
            // The Prefix therefore covers both calls, rather than leaking fuel and
            // dimming the flickering light through that already-done branch.
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
            [HarmonyPrefix] private static void Burning(Fireplace __instance, out bool __state) {
                __state = false;
                if (__instance.m_infiniteFuel || !KeepsNow(__instance)) return;
                __state = true; __instance.m_infiniteFuel = true;
            }
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.IsBurning))]
            [HarmonyFinalizer]
            private static void BurningDone(Fireplace __instance, bool __state) {
                if (__state) __instance.m_infiniteFuel = false;
            }

            // The smelter has the same two-call hazard as the Hearth.
            // `UpdateSmelter` always advances progress and visuals, while burning
            // toggles/decays fuel only when `IsActive()` is true.
            // The boost is a swap of the station's own capacity around those native
            // checks, and the value is put back when the check ends. The mined stock is
            // untouched.
            [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
            [HarmonyPrefix] private static void SmelterUpdate(Smelter __instance, out int __state) {
                Prepare(__instance);
                // The native value waits in __state, and the finalizer puts it back even if
                // UpdateSmelter throws. When IsActive runs inside UpdateSmelter, its prefix sees
                // the already gated value and its finalizer restores that one, so the outer
                // finalizer still puts back the native value.
                __state = __instance.m_maxFuel;
                __instance.m_maxFuel = EverlitRules.SmelterFuelGate(
                    __state != 0 && KeepsNow(__instance), __state);
            }
            [HarmonyPatch(typeof(Smelter), nameof(Smelter.UpdateSmelter))]
            [HarmonyFinalizer]
            private static void SmelterUpdateDone(Smelter __instance, int __state) { __instance.m_maxFuel = __state; }

            [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
            [HarmonyPrefix] private static void SmelterActive(Smelter __instance, out int __state) {
                __state = __instance.m_maxFuel;
                __instance.m_maxFuel = EverlitRules.SmelterFuelGate(
                    __state != 0 && KeepsNow(__instance), __state);
            }
            [HarmonyPatch(typeof(Smelter), nameof(Smelter.IsActive))]
            [HarmonyFinalizer]
            private static void SmelterActiveDone(Smelter __instance, int __state) { __instance.m_maxFuel = __state; }

            // `UpdateCooking` derives whether the oven is burning from its own fuel
            // value before `UpdateFuel` is called.  Boosting the method temporarily
            // is therefore safer than replacing `UpdateFuel`: the arithmetic and
            // output statements remain untouched, while the only fuel queries this
            // method makes observe the mod's continuous interpretation.
            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
            [HarmonyPrefix] private static void CookingUpdate(CookingStation __instance) { Prepare(__instance); }
            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateCooking))]
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> CookingDecision(IEnumerable<CodeInstruction> instructions) {
                var read = AccessTools.Method(typeof(CookingStation), "GetFuel");
                var decision = AccessTools.Method(typeof(Everlit), nameof(CookingDecisionFuel));
                int replaced = 0;
                foreach (var instruction in instructions) {
                    // The static replacement takes the instance as its first argument, so the
                    // values already on the stack for the instance call feed it unchanged. Call
                    // replaces Callvirt because a static method cannot be called virtually.
                    if (instruction.Calls(read)) { instruction.opcode = OpCodes.Call; instruction.operand = decision; ++replaced; }
                    yield return instruction;
                }
                // A count other than one means the method no longer has the shape this rewrite
                // assumes. The exception stops the patch instead of rewriting the wrong read or
                // none.
                if (replaced != 1) throw new InvalidOperationException("Everlit: expected one fuel read in the cooking decision, found " + replaced);
            }
            // `UpdateCooking` calls `UpdateFuel` only within the same active branch
            // that `UpdateFuel` would call `IsRequiredFuelMissing()`. Replacing the
            // whole routine therefore preserves the missing-fuel condition, while
            // disabling its two decrement statements for an everlit oven.
            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.UpdateFuel))]
            [HarmonyPrefix] private static bool CookingBurn(CookingStation __instance, bool __runOriginal = true) {
                // __runOriginal is false when an earlier prefix already skipped UpdateFuel, and
                // that choice is kept. A station that does not use fuel always runs stock.
                return __runOriginal && (!__instance.m_useFuel || !KeepsNow(__instance));
            }

            // `RPC_Attack` reduces fuel once through `SetFuel` while callers read
            // `GetFuel` before and after.  The spend is covered, so a kept
            // generator loses nothing to the attack.
            [HarmonyPatch(typeof(ShieldGenerator), "RPC_Attack")]
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> ShieldAttack(IEnumerable<CodeInstruction> instructions) {
                var spend = AccessTools.Method(typeof(ShieldGenerator), "SetFuel");
                var covered = AccessTools.Method(typeof(Everlit), nameof(ShieldAttackFuel));
                int replaced = 0;
                foreach (var instruction in instructions) {
                    // ShieldAttackFuel(station, fuel) consumes the same two stack values the
                    // SetFuel call did, so only the decision to write changes.
                    if (instruction.Calls(spend)) { instruction.opcode = OpCodes.Call; instruction.operand = covered; ++replaced; }
                    yield return instruction;
                }
                // Same rule as the cooking decision: exactly one SetFuel, or the patch is refused.
                if (replaced != 1) throw new InvalidOperationException("Everlit: expected one fuel write in the shield attack, found " + replaced);
            }

            // The per-update flag holds `GetFuel()` above zero for the whole
            // `UpdateShield` call, so every fuel read in it sees the same boosted
            // fuel and the game statements run unchanged.
            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
            [HarmonyPrefix] private static void ShieldUpdate(ShieldGenerator __instance, out Component __state) {
                Prepare(__instance);
                // The previous holder is kept in __state and put back by the finalizer, so a
                // nested UpdateShield cannot leave _unfuelled pointing at the wrong generator or
                // at one whose update has ended.
                __state = _unfuelled;
                if (KeepsNow(__instance)) _unfuelled = __instance;
            }
            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.UpdateShield))]
            [HarmonyFinalizer]
            private static void ShieldUpdateDone(Component __state) { _unfuelled = __state; }

            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.GetFuel))]
            [HarmonyPostfix] private static void ShieldFuelRead(ShieldGenerator __instance, ref float __result) {
                // The object casts compare references and bypass Unity's overloaded equality.
                // Outside UpdateShield, _unfuelled is null and no read is changed.
                if ((object)_unfuelled == (object)__instance) __result = EverlitRules.ShieldFuel(true, __result, __instance.m_maxFuel);
            }

            // Each hit spends m_fuelPerDamage. Swapped around the native method
            // for the kept cost, and the stock value is put back when the method ends.
            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnProjectileHit))]
            [HarmonyPrefix] private static void ShieldHit(ShieldGenerator __instance) {
                var view = __instance.GetComponent<ZNetView>();
                // Without a valid ZDO nothing is recorded. The finalizer then restores only if an
                // earlier call already recorded this generator.
                if (view == null || !view.IsValid() || view.GetZDO() == null) return;
                var native = Record(__instance);
                __instance.m_fuelPerDamage = EverlitRules.ShieldHitCost(KeepsNow(__instance), native.FuelPerDamage);
            }
            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnProjectileHit))]
            [HarmonyFinalizer]
            private static void ShieldHitDone(ShieldGenerator __instance) {
                NativeCapacity native;
                if (Native.TryGetValue(__instance, out native)) __instance.m_fuelPerDamage = native.FuelPerDamage;
            }

            // When smoke does not choke everlit fires, a kept fire stays blocked
            // only while it is under terrain.
            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.CheckUnderTerrain))]
            [HarmonyPostfix] private static void Choke(Fireplace __instance) {
                if (!__instance.m_blocked || _smoke == null || _smoke.Value || !Keeps(__instance)) return;
                var position = __instance.transform.position; float height;
                bool under = Heightmap.GetHeight(position, out height)
                    && height > position.y + __instance.m_checkTerrainOffset;
                __instance.m_blocked = EverlitRules.FireBlocked(true, under, false, true);
            }
            [HarmonyPatch(typeof(SmokeSpawner), nameof(SmokeSpawner.IsBlocked))]
            [HarmonyPostfix] private static void Smoke(SmokeSpawner __instance, ref bool __result) {
                if (!__result || _smoke == null || _smoke.Value) return;
                Component owner = __instance.GetComponentInParent<Fireplace>();
                if (owner == null) owner = __instance.GetComponentInParent<Smelter>();
                // With neither a Fireplace nor a Smelter above the spawner, owner is null and
                // Keeps returns false, so the block stands.
                __result = EverlitRules.SmokeBlocked(__result, _smoke.Value, Keeps(owner));
            }

            [HarmonyPatch(typeof(Fireplace), nameof(Fireplace.GetHoverText))]
            [HarmonyPostfix] private static void FireHover(Fireplace __instance, ref string __result) {
                Hover(__instance, ref __result);
            }
            [HarmonyPatch(typeof(Smelter), nameof(Smelter.OnHoverAddFuel))]
            [HarmonyPostfix] private static void SmelterHover(Smelter __instance, ref string __result) {
                Hover(__instance, ref __result);
            }
            [HarmonyPatch(typeof(CookingStation), nameof(CookingStation.OnHoverFuelSwitch))]
            [HarmonyPostfix] private static void CookingHover(CookingStation __instance, ref string __result) {
                Hover(__instance, ref __result);
            }
            [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.OnHoverAddFuel))]
            [HarmonyPostfix] private static void ShieldHover(ShieldGenerator __instance, ref string __result) {
                Hover(__instance, ref __result);
            }
        }

        private static void InstallVisual(Harmony harmony, Type patch, string target) {
            // A visual transpiler that fails leaves that CookingStation method stock and warns
            // once per target. The fuel patches are already in place by then.
            try { harmony.CreateClassProcessor(patch).Patch(); }
            catch (Exception ex) {
                MwLog.WarnOnce("crafting.everlit.visual." + target,
                    "Everlit oven visuals: CookingStation." + target + " was left as it is: "
                    + ex.GetType().Name + " " + ex.Message);
            }
        }

        private static void WarnVisual(string why) {
            MwLog.WarnOnce("crafting.everlit.visual.shape." + why,
                "Everlit oven visuals left unpatched: " + why);
        }
        private static Component _unfuelled;

        [HarmonyPatch(typeof(CookingStation), "UpdateVisual")]
        private static class VisualPatch {
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> CookingVisual(IEnumerable<CodeInstruction> instructions, MethodBase original) { return FuelReadRewrite.Turn(instructions, original, typeof(CookingStation), new[] { typeof(bool) }, AccessTools.Method(typeof(CookingStation), "GetFuel"), 2, AccessTools.Method(typeof(Everlit), nameof(CookingVisualFuel)), true, WarnVisual); }
        }

        [HarmonyPatch(typeof(CookingStation), "Update")]
        private static class MovePatch {
            [HarmonyTranspiler] private static IEnumerable<CodeInstruction> CookingMove(IEnumerable<CodeInstruction> instructions, MethodBase original) { return FuelReadRewrite.Turn(instructions, original, typeof(CookingStation), Type.EmptyTypes, AccessTools.Method(typeof(CookingStation), "GetFuel"), 1, AccessTools.Method(typeof(Everlit), nameof(CookingDecisionFuel)), false, WarnVisual); }
        }
    }
}
