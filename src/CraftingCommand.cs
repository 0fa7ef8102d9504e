/*
 * Registers the "mw.crafting" console command and routes its first argument: "usedin" prints what
 * CraftingPanel.OpenUsedIn returns for an optional prefab, "automation" passes the console
 * context, the local player and up to two more arguments to SmelterFeed.Command, and any other
 * verb, or none, prints the usage line.
 */
using CyriBex.Core;

namespace CyriBex.Crafting
{
    /// <summary>The module's console command, "mw.crafting", with the verbs its usage lines name.</summary>
    internal static class CraftingCommand
    {
        private const string Name = "mw.crafting";
        private const string Verbs = "usedin <itemPrefab> | automation status [itemPrefab] | automation feed";

        internal static void Init()
        {
            new Terminal.ConsoleCommand(Name, Verbs, Run);
            // The lambda given to Ledger.Add removes the command from Terminal.commands by name,
            // undoing the registration above.
            Ledger.Add("crafting console command", () => Terminal.commands.Remove(Name));
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            string verb = args.Length > 1 ? args[1] : "";
            if (verb == "usedin")
                args.Context.AddString(CraftingPanel.OpenUsedIn(args.Length > 2 ? args[2] : null));
            else if (verb == "automation")
                SmelterFeed.Command(args.Context, Player.m_localPlayer, args.Length > 2 ? args[2] : null, args.Length > 3 ? args[3] : null);
            else
                args.Context.AddString("usage: " + Name + " " + Verbs);
        }
    }
}
