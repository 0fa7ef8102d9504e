/*
 * Produces localized text for rune operations. It maps reason codes to need lines, picks which
 * inscription row is selected, and names the station an etch needs for a given tier. The Station
 * reason delegates to the recycle wording, so both screens share one phrasing.
 */
using CyriBex.Core;

namespace CyriBex.Crafting
{
    public static class RuneOperationRules
    {
        public static int InscriptionChoice(string[][] choices, string selected)
        {
            // Matches on the first entry of each row. An unmatched selection falls back to row 0,
            // or to -1 when there are no rows. For example, selecting "C" among rows starting "A"
            // and "B" gives 0.
            for (int i = 0; i < choices.Length; i++) if (choices[i][0] == selected) return i;
            return choices.Length > 0 ? 0 : -1;
        }

        public static string NeedLine(string reason, string station = null)
        {
            // Null and empty give no line. "Material" and "Materials" share text, and an unknown
            // code is shown verbatim.
            switch (reason)
            {
                case null:
                case "": return "";
                // An empty station name becomes the generic "Crafting station" label.
                case "Station": return RecycleRules.NeedLine(RecycleIneligibleReason.Station, station);
                case "Dust": return Lang.T("crafting.not_enough_dust", "Not enough dust");
                case "Material":
                case "Materials": return Lang.T("crafting.not_enough_materials", "Not enough materials");
                case "Gear": case "Item": return Lang.T("crafting.no_gear_selected", "No gear selected");
                case "Rune": return Lang.T("crafting.requires_rune", "Requires: Rune");
                case "Runes": return Lang.T("crafting.requires_three_matching_runes", "Requires: Three matching runes");
                case "Type": return Lang.T("crafting.no_rune_type_selected", "No rune type selected");
                case "Slot": return Lang.T("crafting.requires_filled_slot", "Requires: Filled slot");
                case "EmptySlot": return Lang.T("crafting.requires_empty_inscription_slot", "Requires: Empty inscription slot");
                case "Sockets": return Lang.T("crafting.requires_socket", "Requires: Socket");
                case "HasSocket": return Lang.T("crafting.socket_already_cut", "Extra socket unavailable");
                case "Fixed": return Lang.T("crafting.fixed_inscription", "Fixed inscription");
                case "Rarity": return Lang.T("crafting.requires_rarity", "Requires: Rarity");
                case "Max": return Lang.T("crafting.maximum_reached", "Maximum reached");
                case "Disabled": return Lang.T("crafting.unavailable", "Unavailable");
                default: return reason;
            }
        }

        public static string EtchStation(int tier)
        {
            // Tier 4 and above requires a Forge. Tier 3 also accepts workbench level 3. Lower
            // tiers, including zero or negative values, accept either station.
            return tier >= 4 ? Lang.T("crafting.forge", "Forge")
                : tier == 3 ? Lang.T("crafting.workbench_level_3_or_forge", "Workbench level 3 or Forge")
                : Lang.T("crafting.workbench_or_forge", "Workbench or Forge");
        }
    }
}
