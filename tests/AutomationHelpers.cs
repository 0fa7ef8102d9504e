using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;

// Shared setup for the automation tests: items, a smelter, the Automation window and its rows.
public abstract class AutomationWorld : World
{
    protected readonly ItemDrop Coal, Ore, Iron, Honey;

    protected AutomationWorld()
    {
        Coal = GameHost.MakeItem("Coal", "$item_coal", 50);
        Ore = GameHost.MakeItem("IronOre", "$item_ironore", 50);
        Iron = GameHost.MakeItem("Iron", "$item_iron", 50);
        Honey = GameHost.MakeItem("Honey", "$item_honey", 50);
    }

    protected Smelter MakeSmelter(Vector3 at, int maxOre = 10, int maxFuel = 20) =>
        StationHost.Smelter("smelter", at, Coal, maxOre, maxFuel, 30f, new Smelter.ItemConversion { m_from = Ore, m_to = Iron });

    protected static void Set(string key, object value) =>
        SettingsWindow.Write((Setting)Settings.Find("crafting." + key), System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture).ToLowerInvariant());

    protected static int Count(Container chest, string prefab) =>
        chest.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    protected static int Bag(Humanoid who, string prefab) =>
        who.GetInventory().GetAllItems().Where(i => i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

    protected static int Dropped(string prefab) =>
        ItemDrop.s_instances.Where(d => d != null && d.gameObject.activeInHierarchy && d.m_itemData.m_dropPrefab.name == prefab)
            .Sum(d => d.m_itemData.m_stack);

    protected static void OpenAutomation() =>
        Settings.Pages.First(p => p.Id == "crafting").Rows.First(r => r.Key == "automation_panel").OnClick();

    protected static KitWindow Window => Object.FindObjectsOfType<KitWindow>().FirstOrDefault(w => w.GetComponent<KitDialog>() == null);

    protected static KitDialog Dialog => Object.FindObjectOfType<KitDialog>();

    protected static KitRow Row(string label) =>
        Window.GetComponentsInChildren<KitRow>().FirstOrDefault(r => r.Label == label);

    protected static string Text(Component under, string name) =>
        under.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == name).text;

    protected static T Control<T>(Component under, string label) where T : KitClickable =>
        under.GetComponentsInChildren<T>(true).FirstOrDefault(c => c.GetComponentsInChildren<TMP_Text>(true).Any(t => t.text.Contains(label)));

    // The group header standing above the row in the list.
    protected static string Group(KitRow row)
    {
        var list = row.transform.parent;
        for (int i = row.transform.GetSiblingIndex(); i >= 0; i--)
        {
            var header = list.GetChild(i).GetComponentInChildren<KitSection>(true);
            if (header != null) return header.Label;
        }
        return null;
    }

    // Makes the local peer a client of a server on the other end of a new connection in this same
    // process; the returned peer is the server's side, whose character is the local player.
    protected ZNetPeer JoinAsClient()
    {
        ZNet net = ZNet.instance;
        ZNetPeer server = net.AddPeer(2L, ZDOID.None);
        var side = new ZNetPeer { m_rpc = server.m_rpc.m_remote, m_uid = 3L, m_characterID = Player.GetComponent<ZNetView>().GetZDO().m_uid };
        net.m_peers.Add(side);
        net.OnNewConnection(side);
        net.m_serverPeer = server;
        net.m_isServer = false;
        return side;
    }

    // Delivers the calls in flight to the server's side, then its replies to the client.
    protected static void Exchange()
    {
        ZNet.instance.m_isServer = true;
        ZRpc.DeliverPending();
        ZNet.instance.m_isServer = false;
        ZRpc.DeliverPending();
    }

    // Loads the object of a ZDO again, as the scene does when its zone comes into view.
    protected static GameObject Reload(ZDO zdo, string prefab)
    {
        GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), zdo.GetPosition(), Quaternion.identity);
        go.GetComponent<ZNetView>().m_zdo = zdo;
        go.SetActive(true);
        return go;
    }

    public override void Dispose()
    {
        foreach (var window in Object.FindObjectsOfType<KitWindow>()) window.Close();
        Localization.instance.m_words.Remove("item_ironore");
        Localization.instance.m_words.Remove("item_coal");
        foreach (var key in new[] { "automation_master", "automation_chests", "automation_output", "automation_tames" }) Set(key, true);
        Set("automation_leave", 0);
        Set("automation_station_range", 40);
        Set("station_reach", 2.5f);
        base.Dispose();
    }
}
