/*
 * Keeps up to three pinned recipes with target quantities in the local player's custom data, and
 * shows one HUD line per pin listing missing ingredients. RecipePinRules holds the pure logic: the
 * "recipe:quantity;…" text format, editing, decrementing on crafts, line text and refresh timing.
 * RecipePins wires it up: requests and crafts edit the pin list, Store writes it back, and Sync
 * matches HUD tracks to pins. HUD lines are computed lazily through LineFor, which calls Refresh
 * to rebuild all cached lines at most every half second unless pins changed. A transpiler reroutes
 * the craft stat call in DoCrafting so crafted items count down matching pins.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection.Emit;
using System.Text;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting
{
    public static class RecipePinRules
    {
        /// <summary>
        /// When a new pin exceeds this, the oldest pins, at the front, are dropped.
        /// </summary>
        public const int Max = 3;
        public const string Key = "crafting.pins";
        public const float RefreshSeconds = 0.5f;
        public const int MaxMissing = 2;

        public sealed class Pin { public string Recipe; public int Quantity; }

        /// <summary>
        /// Splits at the last colon so recipe names may contain colons. The quantity must be plain
        /// digits, with no sign or spaces, and at least 1. An empty name is skipped, a duplicate
        /// keeps its first entry, and the oldest extra pins are trimmed. Example: "a:2;b:x;a:5;c:1"
        /// gives a:2 and c:1.
        /// </summary>
        public static List<Pin> Parse(string stored)
        {
            var pins = new List<Pin>();
            if (string.IsNullOrEmpty(stored)) return pins;
            var parts = stored.Split(';');
            for (int a = 0; a < parts.Length; a++)
            {
                var entry = parts[a];
                int colon = entry.LastIndexOf(':');
                int quantity;
                if (colon <= 0 || !int.TryParse(entry.Substring(colon + 1),
                    NumberStyles.None, CultureInfo.InvariantCulture, out quantity) || quantity < 1) continue;
                string recipe = entry.Substring(0, colon);
                if (!pins.Exists(p => p.Recipe == recipe)) pins.Add(new Pin { Recipe = recipe, Quantity = quantity });
            }
            while (pins.Count > Max) pins.RemoveAt(0);
            return pins;
        }

        /// <summary>
        /// Writes the same format Parse reads and skips pins that Parse would reject.
        /// </summary>
        public static string Write(IList<Pin> pins)
        {
            var sb = new StringBuilder();
            if (pins != null)
                foreach (var pin in pins)
                {
                    if (pin == null || string.IsNullOrEmpty(pin.Recipe) || pin.Quantity < 1) continue;
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(pin.Recipe).Append(':').Append(pin.Quantity.ToString(CultureInfo.InvariantCulture));
                }
            return sb.ToString();
        }

        /// <summary>
        /// Names containing ';' are refused so Write's separator stays unambiguous. A quantity
        /// below 1 unpins. An existing pin is updated in place, keeping its position, while a new
        /// pin goes to the end and may evict the oldest.
        /// </summary>
        public static void Set(List<Pin> pins, string recipe, int quantity)
        {
            if (pins == null || string.IsNullOrEmpty(recipe) || recipe.IndexOf(';') >= 0) return;
            int found = pins.FindIndex(p => p.Recipe == recipe);
            if (quantity < 1) { if (found >= 0) pins.RemoveAt(found); return; }
            if (found >= 0) pins[found].Quantity = quantity;
            else
            {
                pins.Add(new Pin { Recipe = recipe, Quantity = quantity });
                while (pins.Count > Max) pins.RemoveAt(0);
            }
        }

        public static bool Has(IList<Pin> pins, string recipe)
        {
            if (pins == null) return false;
            for (int i = 0; i < pins.Count; i++) if (pins[i].Recipe == recipe) return true;
            return false;
        }

        /// <summary>
        /// Returns true whenever the pin exists, even if it stays. Example: quantity 5 crafted 2
        /// leaves 3, and crafted 7 removes it.
        /// </summary>
        public static bool Crafted(List<Pin> pins, string recipe, int crafted)
        {
            if (pins == null || crafted < 1) return false;
            int found = pins.FindIndex(p => p.Recipe == recipe);
            if (found < 0) return false;
            pins[found].Quantity -= crafted;
            if (pins[found].Quantity < 1) pins.RemoveAt(found);
            return true;
        }

        public static bool Prune(List<Pin> pins, Func<string, bool> exists)
        {
            if (pins == null || exists == null) return false;
            return pins.RemoveAll(p => !exists(p.Recipe)) > 0;
        }

        public struct Need { public string Name; public int Have; public int Required; }

        /// <summary>
        /// Lists at most two unmet needs and counts the rest. Example: "Sword", 2, needs Iron 3/10,
        /// Wood 0/4, Hide 1/2 and Tin 5/5 give "Sword x2: Iron 3/10, Wood 0/4 +1". With nothing
        /// missing it gives "Sword x2: " followed by ready.
        /// </summary>
        public static string Line(string item, int quantity, IList<Need> needs, string ready)
        {
            if (string.IsNullOrEmpty(item)) return "";
            var sb = new StringBuilder(item);
            if (quantity > 1) sb.Append(" x").Append(quantity.ToString(CultureInfo.InvariantCulture));
            sb.Append(": ");
            int shown = 0, more = 0;
            if (needs != null)
                foreach (var need in needs)
                {
                    if (need.Have >= need.Required) continue;
                    if (shown >= MaxMissing) { more++; continue; }
                    if (shown > 0) sb.Append(", ");
                    sb.Append(need.Name).Append(' ').Append(Math.Max(0, need.Have).ToString(CultureInfo.InvariantCulture))
                        .Append('/').Append(need.Required.ToString(CultureInfo.InvariantCulture));
                    shown++;
                }
            if (shown == 0) return sb.Append(ready).ToString();
            if (more > 0) sb.Append(" +").Append(more.ToString(CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        public static bool Shows(bool alive, bool targeted)
        {
            return alive && !targeted;
        }

        public static bool Due(float now, float nextAt, bool pinsChanged)
        {
            return pinsChanged || now >= nextAt;
        }
    }

    internal static class RecipePins
    {
        /// <summary>
        /// Also serves as the initialized flag for Init.
        /// </summary>
        private static Harmony _harmony;
        private static List<RecipePinRules.Pin> _pins = new List<RecipePinRules.Pin>();
        /// <summary>
        /// Recipe names that currently have a HUD track; Sync keeps this in step with _pins, and
        /// Lines caches each name's text.
        /// </summary>
        private static readonly List<string> Shown = new List<string>();
        private static readonly Dictionary<string, string> Lines = new Dictionary<string, string>();
        private static float _nextAt;
        /// <summary>
        /// Starts true so the first Refresh builds lines at once.
        /// </summary>
        private static bool _dirty = true;

        /// <summary>
        /// Runs once until the ledger cleanup clears tracks and unpatches, which sets _harmony back
        /// to null so Init can run again.
        /// </summary>
        internal static void Init()
        {
            if (_harmony != null) return;
            _harmony = new Harmony("miteren.cyribex.crafting.pins");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "crafting pinned recipes");
            CraftingPanel.TrackRequested = Request;
            CraftingPanel.RecipeTracked = IsPinned;
            Ledger.Add("crafting pinned recipes", () => { Clear(); if (_harmony != null) { _harmony.UnpatchSelf(); _harmony = null; } });
            Restore();
        }

        private static string Id(string recipe) { return "crafting.pin." + recipe; }

        private static bool IsPinned(string recipe)
        {
            return RecipePinRules.Has(_pins, recipe);
        }

        /// <summary>
        /// Applies the new quantity, where below 1 unpins, then persists and updates HUD tracks.
        /// </summary>
        private static void Request(string recipe, string label, int quantity)
        {
            RecipePinRules.Set(_pins, recipe, quantity);
            Store();
            Sync();
        }

        /// <summary>
        /// Untracks the previous pins before loading the current player's. Pruning runs only when
        /// ObjectDB exists, since Find returns null without it and would drop every pin. Data is
        /// written back only if something was removed.
        /// </summary>
        private static void Restore()
        {
            Clear();
            var custom = Player.m_localPlayer?.m_customData;
            string stored;
            _pins = custom != null && custom.TryGetValue(RecipePinRules.Key, out stored)
                ? RecipePinRules.Parse(stored) : new List<RecipePinRules.Pin>();
            if (ObjectDB.instance != null && RecipePinRules.Prune(_pins, n => Find(n) != null)) Store();
            Sync();
        }

        /// <summary>
        /// An empty pin list removes the key instead of storing an empty value.
        /// </summary>
        private static void Store()
        {
            var custom = Player.m_localPlayer?.m_customData;
            if (custom == null) return;
            var text = RecipePinRules.Write(_pins);
            if (text.Length == 0) custom.Remove(RecipePinRules.Key);
            else custom[RecipePinRules.Key] = text;
        }

        private static void Clear()
        {
            for (int a = 0; a < Shown.Count; a++) HudDock.Untrack(Id(Shown[a]));
            Shown.Clear(); Lines.Clear(); _pins = new List<RecipePinRules.Pin>(); _dirty = true;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. It then adds a track for each new pin
        /// whose callback reads the cached line by name, and marks lines dirty so the next LineFor
        /// rebuilds.
        /// </summary>
        private static void Sync()
        {
            for (int a = Shown.Count - 1; a >= 0; a--)
            {
                if (RecipePinRules.Has(_pins, Shown[a])) continue;
                HudDock.Untrack(Id(Shown[a])); Lines.Remove(Shown[a]); Shown.RemoveAt(a);
            }
            foreach (var pin in _pins)
            {
                if (Shown.Contains(pin.Recipe)) continue;
                var recipe = pin.Recipe;
                HudDock.Track(Id(recipe), () => LineFor(recipe));
                Shown.Add(recipe);
            }
            _dirty = true;
        }

        /// <summary>
        /// Linear search by name that also requires m_item, so callers can use the result's item
        /// without checking.
        /// </summary>
        private static Recipe Find(string name)
        {
            var all = ObjectDB.instance?.m_recipes;
            if (all == null) return null;
            for (int i = 0; i < all.Count; i++)
                if (all[i] != null && all[i].name == name && all[i].m_item != null) return all[i];
            return null;
        }

        /// <summary>
        /// Called by the HUD for each tracked pin. It returns an empty line while the player is
        /// dead or targeted, or when no line is cached.
        /// </summary>
        private static string LineFor(string recipe)
        {
            var player = Player.m_localPlayer;
            if (player == null || !RecipePinRules.Shows(!player.IsDead(), player.IsTargeted())) return "";
            Refresh(player);
            string line;
            return Lines.TryGetValue(recipe, out line) ? line : "";
        }

        /// <summary>
        /// Rebuilds every pin's line in one pass. Upgrade-only requirements and those needing
        /// nothing at level 1 are skipped. Required is the per-craft amount times the pin quantity,
        /// and Have adds inventory and ChestSource counts. An unknown recipe gets an empty line.
        /// </summary>
        private static void Refresh(Player player)
        {
            if (!RecipePinRules.Due(Time.unscaledTime, _nextAt, _dirty)) return;
            _nextAt = Time.unscaledTime + RecipePinRules.RefreshSeconds;
            _dirty = false;
            var ready = Lang.T("crafting.pin.ready", "ready");
            var inventory = player.GetInventory();
            foreach (var pin in _pins)
            {
                var recipe = Find(pin.Recipe);
                if (recipe == null) { Lines[pin.Recipe] = ""; continue; }
                var needs = new List<RecipePinRules.Need>();
                var resources = recipe.m_resources;
                for (int i = 0; resources != null && i < resources.Length; i++)
                {
                    var requirement = resources[i];
                    var shared = requirement != null ? requirement.m_resItem?.m_itemData?.m_shared : null;
                    if (shared == null || requirement.m_upgraderResource || requirement.GetAmount(1) <= 0) continue;
                    needs.Add(new RecipePinRules.Need
                    {
                        Name = Localize(shared.m_name), Required = requirement.GetAmount(1) * pin.Quantity,
                        Have = inventory.CountItems(shared.m_name) + ChestSource.Count(player, shared.m_name),
                    });
                }
                Lines[pin.Recipe] = RecipePinRules.Line(Localize(recipe.m_item.m_itemData.m_shared.m_name), pin.Quantity, needs, ready);
            }
        }

        private static string Localize(string token)
        {
            return string.IsNullOrEmpty(token) ? "" : Localization.instance != null ? Localization.instance.Localize(token) : token;
        }

        /// <summary>
        /// Iterates a copy because Crafted may remove pins. The amount is truncated to whole items,
        /// and every pin whose result item has this name is decremented.
        /// </summary>
        private static void Made(string itemName, float amount)
        {
            if (_pins.Count == 0 || string.IsNullOrEmpty(itemName) || amount < 1f) return;
            bool any = false;
            foreach (var pin in new List<RecipePinRules.Pin>(_pins))
            {
                var recipe = Find(pin.Recipe);
                if (recipe?.m_item?.m_itemData?.m_shared == null || recipe.m_item.m_itemData.m_shared.m_name != itemName) continue;
                any |= RecipePinRules.Crafted(_pins, pin.Recipe, (int)amount);
            }
            if (!any) return;
            Store();
            Sync();
        }

        /// <summary>
        /// Takes the profile as its first argument, matching the stack of the instance call it
        /// replaces, and still records the stat before updating pins.
        /// </summary>
        private static void RecordCraft(PlayerProfile profile, string name, float amount, bool cheated)
        {
            profile.IncrementStatItemCraft(name, amount, cheated);
            Made(name, amount);
        }

        private static class Patches
        {
            /// <summary>
            /// Reloads pins from the newly set local player's data.
            /// </summary>
            [HarmonyPatch(typeof(Player), "SetLocalPlayer"), HarmonyPostfix]
            private static void PlayerChanged() { Restore(); }

            /// <summary>
            /// Turns the stat call into a static call to RecordCraft and throws unless exactly one
            /// call was replaced, so crafts are never counted twice or missed silently.
            /// </summary>
            [HarmonyPatch(typeof(InventoryGui), "DoCrafting"), HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> CraftStat(IEnumerable<CodeInstruction> instructions)
            {
                var stat = AccessTools.Method(typeof(PlayerProfile), "IncrementStatItemCraft");
                var record = AccessTools.Method(typeof(RecipePins), "RecordCraft");
                int replaced = 0;
                foreach (var instruction in instructions)
                {
                    if (instruction.Calls(stat)) { instruction.opcode = OpCodes.Call; instruction.operand = record; replaced++; }
                    yield return instruction;
                }
                if (replaced != 1) throw new InvalidOperationException("Recipe pins: expected one item craft stat call in DoCrafting, found " + replaced);
            }
        }
    }
}
