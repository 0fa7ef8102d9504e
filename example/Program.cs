// The start: plays the hosts' part and no more. The stand-in BepInEx loads the plug-ins from a plugins folder,
// then the stand-in game runs a small world: a player at a workbench with a chest of wood beside it, the
// inventory opened there, one club crafted that the chest pays for, and the bag and the chest printed.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

public static class Program
{
    public static int Main(string[] args)
    {
        string home = AppContext.BaseDirectory;
        Paths.BepInExRootPath = Path.Combine(home, "BepInEx");
        Paths.ConfigPath = Path.Combine(Paths.BepInExRootPath, "config");
        Chainloader.Start(args.Length > 0 ? args[0] : Path.Combine(home, "plugins"));
        System.Console.WriteLine("plug-ins: " + string.Join(", ", Chainloader.PluginInfos.Keys));

        GameHost.StartWorld();
        ItemDrop wood = GameHost.MakeItem("Wood", "$item_wood", 50);
        ItemDrop club = GameHost.MakeItem("Club", "$item_club", 1, ItemDrop.ItemData.ItemType.OneHandedWeapon);
        club.m_itemData.m_shared.m_useDurability = true;
        Player player = GameHost.SpawnPlayer(Vector3.zero);
        CraftingStation workbench = StationHost.Station("piece_workbench", new Vector3(2f, 0f, 0f), "$piece_workbench");
        GameHost.AddRecipe(club, 1, workbench, GameHost.Req(wood, 4));
        Container chest = GameHost.SpawnContainer(new Vector3(3f, 0f, 1f), 3, 2, ("Wood", 10));
        Host.RunFrame(0.02f);

        workbench.Interact(player, false, false);
        InventoryGui gui = InventoryGui.instance;
        gui.Show(null, 3);
        Host.RunFrame(0.02f);
        int index = gui.m_availableRecipes.FindIndex(r => r.Recipe.m_item == club);
        gui.SetRecipe(index, false);
        Host.RunFrame(0.02f);
        gui.OnCraftPressed();
        for (int frame = 0; frame < 600 && player.GetInventory().CountItems("$item_club") == 0; frame++)
            Host.RunFrame(0.02f);

        System.Console.WriteLine("bag: " + Describe(player.GetInventory()));
        System.Console.WriteLine("chest: " + Describe(chest.GetInventory()));
        gui.Hide();
        Chainloader.Quit();
        int patched = HarmonyLib.Harmony.GetAllPatchedMethods().Count(m => HarmonyLib.Harmony.GetPatchInfo(m).Owners.Count > 0);
        System.Console.WriteLine("patched methods after quit: " + patched);
        int errors = BepInEx.Logging.Logger.ErrorCount + Host.Errors.Count;
        foreach (Exception e in Host.Errors) System.Console.WriteLine(e);
        return errors == 0 && patched == 0 ? 0 : 1;
    }

    static string Describe(Inventory inventory) =>
        string.Join(", ", inventory.GetAllItems().Select(i => i.m_shared.m_name + " x" + i.m_stack)) is var text && text.Length > 0 ? text : "(empty)";
}
