// Stand-in for the optional inventory add-on: a chest's own preferences, kept in its ZDO.
namespace CyriBex.Inventory
{
    public static class ChestPreferences
    {
        public static bool UsedForCrafting(Container chest)
        {
            var zdo = Zdo(chest);
            return zdo == null || zdo.GetBool("mw.inventory.crafting", true);
        }

        public static string Name(Container chest)
        {
            var label = Zdo(chest)?.GetString("mw.inventory.label", "");
            if (!string.IsNullOrEmpty(label)) return label;
            return Localization.instance != null ? Localization.instance.Localize(chest.m_name) : chest.m_name;
        }

        internal static ZDO Zdo(Container chest)
            => chest != null && chest.m_nview != null && chest.m_nview.IsValid() ? chest.m_nview.GetZDO() : null;
    }
}
