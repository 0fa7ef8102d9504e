/*
 * Builds the station actions dialog and carries out its one-shot actions: fill, pull finished
 * output, link the chest open in the inventory screen, or unlink. Each action checks Ready again,
 * because state can change while the dialog is open. A link is stored on the station's ZDO as a
 * stable id token under LinkKey, and writing it clears LegacyLinkKey. When the chest has no token
 * yet, Link requests one and a coroutine polls until it appears, then writes the link.
 */
using System.Collections;
using System.Linq;
using CyriBex.Core;
using CyriBex.UI;
using UnityEngine;

namespace CyriBex.Crafting
{
    // The station sub-menu one-shots (fill / pull) and the chest link.
    internal static class StationActions
    {
        private const string LinkKey = "cyribex.automation.chest-token.v1";
        private const string LegacyLinkKey = "cyribex.automation.chest";

        internal static void Open(Component station)
        {
            if (!Ready(station)) return;
            var stationData = station.GetComponent<ZNetView>().GetZDO();
            // A link under either key counts as persisted. Because LinkedChest reads only the new
            // key, a legacy-only link shows the missing-chest title.
            bool persisted = stationData.GetLong(LinkKey, 0) != 0 || !stationData.GetZDOID(LegacyLinkKey).IsNone();
            var dialog = Kit.Dialog(persisted && LinkedChest(station) == null
                ? Lang.T("crafting.linked_chest_missing", "Linked chest missing")
                : Lang.T("crafting.station_actions", "Actions"), 420f);
            Kit.Button(dialog.Body, Lang.T("crafting.fill", "Fill"), () => { dialog.Close(); Fill(station); })
                .Interactable = Automation.StationEnabled(station)
                    && (station is Smelter ? Automation.FeedSmelters : Automation.Cook);
            Kit.Button(dialog.Body, Lang.T("crafting.pull", "Pull"), () => { dialog.Close(); Pull(station); });
            // Link reads the inventory screen's current container, so the button is disabled while
            // no container is open.
            Kit.Button(dialog.Body, Lang.T("crafting.link_chest", "Link chest"), () => { dialog.Close(); Link(station); })
                .Interactable = InventoryGui.instance != null && InventoryGui.instance.m_currentContainer != null;
            Kit.Button(dialog.Body, Lang.T("crafting.unlink", "Unlink"), () => { dialog.Close(); Unlink(station); })
                .Interactable = persisted;
            dialog.AddButton(Lang.T("crafting.close_actions", "Close"));
        }

        // Valid, owned, accessible and not busy. A station that may not ask
        // counts as busy; a fermenter is busy while its tap is pending.
        internal static bool Ready(Component station)
        {
            var view = station == null ? null : station.GetComponent<ZNetView>();
            bool valid = view != null && view.IsValid() && view.GetZDO() != null;
            bool owner = valid && view.IsOwner();
            bool access = Automation.CanUseStation(station);
            // If the station may ask, it is busy only when it is a fermenter with DelayedTap
            // pending. If it may not ask, any non-null station counts as busy. A null station
            // reads as not busy, but it has already failed valid.
            bool busy = station != null && StationAsks.Of(station).MayAsk()
                ? station is Fermenter fermenter && fermenter.IsInvoking("DelayedTap")
                : station != null;
            return StationActionRules.MayAct(valid, owner, access, busy);
        }

        internal static ZDO LinkedChest(Component station)
        {
            long token = station.GetComponent<ZNetView>()?.GetZDO()?.GetLong(LinkKey, 0L) ?? 0L;
            return StationActionRules.Target(token, StableObjectId.Resolve);
        }

        internal static void Link(Component station)
        {
            var chest = InventoryGui.instance == null ? null : InventoryGui.instance.m_currentContainer;
            if (!CanLink(station, chest)) return;
            var target = chest.m_nview.GetZDO();
            // Ensure gives 0 while the chest has no token. Request then asks for one; if the
            // request fails or there is no local player, the failure message is shown instead.
            long token = StableObjectId.Ensure(target);
            if (token != 0)
            {
                WriteLink(station, token);
                return;
            }
            if (StableObjectId.Request(target) && Player.m_localPlayer != null)
                Player.m_localPlayer.StartCoroutine(AwaitLink(station, chest, target));
            else LinkUnavailable(Player.m_localPlayer);
        }

        private static bool CanLink(Component station, Container chest)
        {
            StationActor actor;
            // Checks the ward at both the station and the chest, chest access for the actor, and
            // that the chest is among those found within feed range of the station.
            return Ready(station) && chest != null && StationActor.For(station, out actor)
                && actor.Ward(station.transform.position)
                && actor.Chest(chest) && actor.Ward(chest.transform.position)
                && ChestSource.Near(station.transform.position, Automation.FeedRange)
                    .Contains(chest);
        }

        private static IEnumerator AwaitLink(Component station, Container chest, ZDO target)
        {
            var player = Player.m_localPlayer;
            var stationData = station.GetComponent<ZNetView>().GetZDO();
            // The link state at start is recorded so the wait stops if the station is relinked or
            // unlinked meanwhile.
            long linkBefore = stationData.GetLong(LinkKey, 0L);
            var legacyBefore = stationData.GetZDOID(LegacyLinkKey);
            var wait = new WaitForSecondsRealtime(0.25f);
            // Polls up to 16 times at 0.25 s of real time, about 4 seconds. It stops silently if
            // the player, station, chest, open container or ZDOs change.
            for (int attempt = 0; attempt < 16; attempt++)
            {
                yield return wait;
                if (player == null || player != Player.m_localPlayer || player.IsDead()
                    || station == null || chest == null
                    || InventoryGui.instance == null || InventoryGui.instance.m_currentContainer != chest
                    || station.GetComponent<ZNetView>()?.GetZDO() != stationData
                    || chest.m_nview?.GetZDO() != target
                    || stationData.GetLong(LinkKey, 0L) != linkBefore
                    || stationData.GetZDOID(LegacyLinkKey) != legacyBefore)
                    yield break;
                long token = StableObjectId.Ensure(target);
                if (token != 0)
                {
                    // Access is checked again after the wait. If the check fails, nothing is
                    // written and no message is shown.
                    if (CanLink(station, chest)) WriteLink(station, token);
                    yield break;
                }
            }
            // Reached only after every attempt found no token.
            LinkUnavailable(player);
        }

        private static void LinkUnavailable(Player player)
        {
            if (player != null) player.Message(
                MessageHud.MessageType.Center,
                Lang.T("crafting.chest_link_unavailable", "Could not link chest"));
        }

        private static void WriteLink(Component station, long token)
        {
            var zdo = station.GetComponent<ZNetView>().GetZDO();
            zdo.Set(LinkKey, token);
            // Clearing the legacy key stops it from pointing at another chest. Unlink writes 0
            // through here, which clears both keys.
            zdo.Set(LegacyLinkKey, ZDOID.None);
        }

        internal static void Unlink(Component station)
        {
            if (Ready(station)) WriteLink(station, 0L);
        }

        internal static void Fill(Component station)
        {
            // Repeats the checks that enabled the Fill button, because they may have changed while
            // the dialog was open.
            if (!Ready(station) || !Automation.StationEnabled(station)
                || !(station is Smelter ? Automation.FeedSmelters : Automation.Cook)) return;
            if (station is Smelter smelter) SmelterFeed.Fill(smelter);
            else CookingFeed.Fill(station);
        }

        internal static void Pull(Component station)
        {
            if (!Ready(station)) return;
            var player = Player.m_localPlayer;
            if (station is Smelter smelter)
            {
                // Smelters are emptied without a precondition. Cooking stations are pulled only
                // when an item is done, and fermenters only when Ready; otherwise Pull does
                // nothing.
                smelter.OnEmpty(null, player, null);
            }
            else if (station is CookingStation cooking && cooking.HaveDoneItem())
            {
                cooking.OnInteract(player);
            }
            else if (station is Fermenter fermenter
                && fermenter.GetStatus() == Fermenter.Status.Ready)
            {
                fermenter.Interact(player, false, false);
            }
        }
    }
}
