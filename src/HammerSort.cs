/*
 * Reorders the hammer's piece lists by a local choice of name, material or crafting station. A
 * postfix on GetAvailablePiecesWithTag of four piece-list types sorts the returned list in place
 * with Compare, which localizes each piece's keys and defers to HammerSortRules. Changing the
 * setting, or tearing it down, rebuilds the open build UI's buttons so the new order shows at
 * once.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Crafting
{
    /// <summary>Sorts the hammer's piece lists by name, material or station. Vanilla keeps its order
    /// by default. This mod adds no piece, tool, or recipe.</summary>
    internal static class HammerSort
    {
        private static Setting<string> _mode;

        internal static void Init(SettingsPage page)
        {
            // "Vanilla" leaves the lists untouched; any other choice sorts them.
            _mode = page.Choice("hammer_sort", "Hammer sort", "Vanilla", new[] { "Vanilla", "Name", "Material", "Station" }, SettingPolicy.Local);
            _mode.Changed += Refresh;
            Harmony harmony = new Harmony("miteren.cyribex.crafting.hammersort");
            harmony.PatchAll(typeof(Patch));
            LedgerTrack.Patch(harmony, "crafting hammer sort");
            Ledger.Add("crafting hammer sort state", () =>
            {
                _mode.Changed -= Refresh;
                _mode = null;
                // Refreshing after nulling puts the open build menu back in the game's order,
                // since Postfix returns early once there is no mode.
                Refresh();
            });
        }

        private static void Refresh()
        {
            BuildUi ui = Hud.instance == null ? null : Hud.instance.m_buildUi;
            if (ui != null && ui.m_currentBuildTool != null)
            {
                // UpdatePieceButtons is invoked by reflection, and only while the build UI has a
                // current tool.
                AccessTools.Method(typeof(BuildUi), "UpdatePieceButtons").Invoke(ui, null);
            }
        }

        /// <summary>
        /// Until Localization exists, the text passes through unchanged, with null read as "".
        /// </summary>
        private static string Label(string text) => Localization.instance == null ? text ?? "" : Localization.instance.Localize(text ?? "");

        /// <summary>
        /// The material key is the localized name of the first requirement whose item data is
        /// present; a piece with none sorts under "".
        /// </summary>
        private static string Material(Piece piece)
        {
            if (piece == null || piece.m_resources == null) { return ""; }
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                if (requirement != null && requirement.m_resItem != null && requirement.m_resItem.m_itemData?.m_shared != null)
                {
                    return Label(requirement.m_resItem.m_itemData.m_shared.m_name);
                }
            }
            return "";
        }

        private static int Compare(Piece a, Piece b) => HammerSortRules.Compare(_mode.Value,
            Label(a == null ? "" : a.m_name), Material(a), Label(a == null || a.m_craftingStation == null ? "" : a.m_craftingStation.m_name),
            Label(b == null ? "" : b.m_name), Material(b), Label(b == null || b.m_craftingStation == null ? "" : b.m_craftingStation.m_name));

        [HarmonyPatch]
        private static class Patch
        {
            private static System.Collections.Generic.IEnumerable<System.Reflection.MethodBase> TargetMethods()
            {
                foreach (Type listType in new[] { typeof(ByUsagePieceList), typeof(ByMaterialPieceList), typeof(FavoritePieceList), typeof(RecentPieceList) })
                {
                    // Each of the four list types' GetAvailablePiecesWithTag gets the same
                    // Postfix.
                    yield return AccessTools.Method(listType, "GetAvailablePiecesWithTag");
                }
            }

            /// <summary>
            /// Last priority lets the sort see the list after other postfixes have changed it.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            private static void Postfix(IList<Piece> __2)
            {
                if (__2 == null || _mode == null || _mode.Value == "Vanilla") { return; }
                // __2 is the method's third argument, filled in place. OrderBy is stable, so
                // pieces that still compare equal keep their earlier order, and copying back index
                // by index keeps the caller's list instance.
                Piece[] pieces = __2.OrderBy(piece => piece, Comparer<Piece>.Create(Compare)).ToArray();
                for (int i = 0; i < pieces.Length; i++) { __2[i] = pieces[i]; }
            }
        }
    }

    public static class HammerSortRules
    {
        /// <summary>
        /// Material and Station pick those keys, Vanilla returns 0, and any other mode sorts by
        /// name; ties fall back to name, and nulls count as "". Example: in Material mode, two
        /// pieces both made from Wood are ordered by their names.
        /// </summary>
        public static int Compare(string mode, string nameA, string materialA, string stationA, string nameB, string materialB, string stationB)
        {
            if (mode == "Vanilla") { return 0; }
            string keyA = mode == "Material" ? materialA : mode == "Station" ? stationA : nameA;
            string keyB = mode == "Material" ? materialB : mode == "Station" ? stationB : nameB;
            int relation = StringComparer.CurrentCultureIgnoreCase.Compare(keyA ?? "", keyB ?? "");
            return relation == 0 ? StringComparer.CurrentCultureIgnoreCase.Compare(nameA ?? "", nameB ?? "") : relation;
        }
    }
}
