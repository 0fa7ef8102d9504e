// Stand-in for the optional inventory add-on: the plug-in, its settings, and the runner that answers chest tickets.
using BepInEx;
using UnityEngine;

namespace CyriBex.Inventory
{
    [BepInPlugin("miteren.cyribex.inventory", "Cyribex: Inventory", "1.0.0")]
    [BepInDependency("miteren.cyribex.core")]
    public class InventoryPlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            gameObject.AddComponent<TicketRunner>();
            Core.ModuleLife.Start("inventory", () =>
            {
                var page = Core.Settings.Page(Config, "inventory", "Inventory");
                page.Slider("chest_range", "Chest range", 30f, 5f, 64f, 1f);
                page.Slider("stack_multiplier", "Stack multiplier", 1f, 1f, 10f, 0.5f,
                    Core.SettingPolicy.Synced);
            });
        }

        private void OnDestroy() { Core.ModuleLife.End("inventory"); }
    }

    // Answers the chest tickets asked on an earlier frame.
    internal class TicketRunner : MonoBehaviour
    {
        private void Update() { ChestAccess.Answer(); }
    }
}
