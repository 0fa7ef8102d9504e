/*
 * Pays for enchant actions and gem fusing by topping up the player's bag from nearby chests before
 * the action runs, with every enchant rule reached by reflection through EquipmentMethod and
 * failing closed when the bridge is absent. PayEnchant drives a self-resuming closure. Pull either
 * turns per-material shortfalls into needs for ChestCharge.Bring, or, for fuse requests, PullGems
 * waits on linked chests or takes gems directly or by request ticket. On Proceed, RunPaid runs the
 * action and commits, holds or undoes the bring according to the returned message. The partial
 * class's shared static state and the recycled recipe viewport are also declared here.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using HarmonyLib;
using TMPro;
using CyriBex.UI;
using Lang = CyriBex.Core.Lang;

namespace CyriBex.Crafting;

public static partial class CraftingPanel
{
    /// <summary>
    /// Implements a two-press confirmation. The first press remembers item, station, key and
    /// item-data stamp and returns false. The next press returns true only when all four match, and
    /// it then clears the memory so a third press starts over. For example, pressing enchant twice
    /// on an unchanged sword at the same station confirms on the second press.
    /// </summary>
    private static bool ConfirmPress(ItemDrop.ItemData item, string key)
    {
        var station = ConfirmationStation(key);
        var data = ItemDataStamp(item);
        if (CraftingPanelRules.ConfirmationMatches(_confirmItem, item, _confirmStation, station, _confirmKey, key, _confirmData, data))
        {
            ClearEnchantConfirmation();
            return true;
        }
        (_confirmItem, _confirmStation, _confirmKey, _confirmData) = (item, station, key, data);
        return false;
    }

    /// <summary>Equipment is the sole owner of the eligibility rule; Crafting only reads its bridge and fails closed when absent.</summary>
    private static bool ActionEligible(ItemDrop.ItemData item)
    {
        // A missing bridge method yields false, so no item is treated as eligible without
        // Equipment.
        var eligible = EquipmentMethod("Enchant", "Eligible", null, false);
        return eligible != null && (bool)eligible.Invoke(null, new object[] { item });
    }

    /// <summary>
    /// Uses Equipment's labels only when there are exactly as many as SteerNames (four). Otherwise
    /// it clones the local names; without the clone, writing slot 0 below would permanently
    /// overwrite the static "Any" entry.
    /// </summary>
    private static string[] SteerLabels()
    {
        var raw = EquipmentMethod("Enchant", "SteerLabels", null, false)?.Invoke(null, null) as string[];
        if (raw == null || raw.Length != SteerNames.Length)
            raw = (string[])SteerNames.Clone();
        // Slot 0 always shows the localized Random label, whatever the source supplied.
        raw[0] = Lang.T("crafting.enchant_random", "Random");
        return raw;
    }

    private static string EnchantOutcome(ItemDrop.ItemData item, string action, int slot)
    {
        var preview = EquipmentMethod("Enchant", "CardOutcome", null, false);
        // Returns an empty string when the bridge is missing or the preview is not a string.
        return preview == null ? "" : preview.Invoke(null, new object[] { item, action, slot }) as string ?? "";
    }

    /// <summary>
    /// Readiness returns a reason string, where empty means ready. A non-empty reason is cleared
    /// when chests can make up the difference, so an action payable from chests still shows as
    /// enabled. A missing bridge or a null item reports "Disabled" as not ready.
    /// </summary>
    private static OpState EnchantState(ItemDrop.ItemData item, string action, int slot = 0)
    {
        var ready = EquipmentMethod("Enchant", "Readiness", null, false);
        if (ready == null || item == null) return State("Disabled", false);
        var player = Player.m_localPlayer;
        var reason = (string)ready.Invoke(null, new object[] { player, item, action, slot });
        if (reason.Length > 0 && ChestsCover(player, item, action, reason)) reason = "";
        return State(reason, reason.Length == 0);
    }

    /// <summary>Only an open card with a target and a request produces a pending action.</summary>
    private static ChestChargeRules.PendingAction EnchantIdentity()
    {
        // Returns null unless a player exists, the card is open, and both a target and a request
        // resolve. The resulting snapshot carries alive state, station, inventory visibility,
        // action, target, request and slot, and it is what PayEnchant passes on as the identity
        // function.
        var player = Player.m_localPlayer;
        if (player == null || !EnchantCardOpen) return null;
        var plan = CurrentEnchantAction();
        var request = EnchantRequest(plan);
        var target = player != null ? EnchantTarget() : null;
        if (target == null || request == null) return null;
        return ChestChargeRules.PendingAction.Operation(player, !player.IsDead(),
            CurrentStation(), InventoryGui.IsVisible(), (int)plan.Action, target,
            request, plan.Slot);
    }

    /// <summary>
    /// Only two reasons can be overridden. The three-gem requirement is checked against bag plus
    /// chest gems (at least 3). "Materials" requires every cost to be covered by bag count plus
    /// chest count. Any other reason, or disabled chest sourcing, leaves the action blocked.
    /// </summary>
    private static bool ChestsCover(Player player, ItemDrop.ItemData item, string action, string reason)
    {
        if (player == null || !ChestSource.Enabled(player)) return false;
        if (reason == "Requires: Three matching gems")
            return GemCount(player, GemKeyOf(item), true) >= 3;
        if (reason != "Materials"
            || !CostsOf(item, action, out var costs)) return false;
        foreach (var pay in costs)
            if (!ChestChargeRules.Covers(CountByPrefab(player, pay.Prefab),
                ChestSource.Count(player, pay.Shared, -1), pay.Amount)) return false;
        // An empty cost list returns false, so an action with no resolvable costs is never marked
        // as covered by chests.
        return costs.Count > 0;
    }

    /// <summary>
    /// Runs StationEnchant against the item's bag index and returns whatever message was written
    /// into LastMessage during that call. An item no longer in the bag returns an empty message
    /// without running anything.
    /// </summary>
    private static string RunEnchant(ItemDrop.ItemData item, string action, int slot)
    {
        var index = BagItems()?.IndexOf(item) ?? -1;
        if (index < 0) return "";
        // Cleared first so a message left over from an earlier action cannot be read as this
        // action's result.
        LastMessage = "";
        Invoke("StationEnchant", new[] { action, index.ToString(), slot.ToString() });
        RefreshRuneUi(false);
        return LastMessage;
    }

    /// <summary>
    /// Registers ChestCharge.SettleBring as the station result callback. _resultBound records
    /// whether that succeeded, so RunPaid only holds a bring when something is in place to settle
    /// it later. A missing method or a thrown exception leaves it false.
    /// </summary>
    private static void BindEnchantResult()
    {
        _resultBound = false;
        var bind = EquipmentMethod("Enchant", "OnStationResult", null, false);
        if (bind == null) return;
        try { bind.Invoke(null, new object[] { (Action<string>)ChestCharge.SettleBring }); _resultBound = true; }
        catch (Exception) { _resultBound = false; }
    }

    /// <summary>
    /// Binds before running so the callback exists when the action reports. Payment classifies the
    /// message. Returned undoes the bring. Held with a bound callback holds it. Everything else
    /// commits, including Held without a binding, since nothing would later call SettleBring.
    /// </summary>
    private static void RunPaid(Func<string> run)
    {
        BindEnchantResult();
        var result = ChestChargeRules.Payment(run());
        if (result == ChestChargeRules.Paid.Returned)
        {
            ChestCharge.UndoBring();
            return;
        }
        if (result == ChestChargeRules.Paid.Held && _resultBound)
        {
            ChestCharge.HoldBring();
            return;
        }
        ChestCharge.CommitBring();
    }

    /// <summary>
    /// Does nothing without a player or action, or while an earlier bring is still held. That keeps
    /// two paid actions from sharing one chest transaction.
    /// </summary>
    private static void PayEnchant(ItemDrop.ItemData item, string action,
        Func<string> run, Func<ChestChargeRules.PendingAction> identity)
    {
        var player = Player.m_localPlayer;
        if (player == null || run == null || ChestCharge.Holding) return;
        // Declared before it is assigned so the closure can pass itself as the resume callback.
        // The first pull and each resume run the same steps, and the action runs only once a pull
        // returns Proceed.
        Action again = null;
        again = () =>
        {
            // A Wait step returns without action; ChestCharge later calls the same closure through
            // resume to try again.
            var step = Pull(player, item, action, again, identity);
            if (step == ChestChargeRules.Step.Proceed) RunPaid(run);
            else if (step == ChestChargeRules.Step.Refuse)
            {
                // Rolls back whatever the bring had done so far before telling the player
                // materials are missing.
                ChestCharge.UndoBring();
                SurfaceToast(Lang.T("crafting.missing_materials", "missing materials"));
            }
        };
        // The first attempt runs synchronously; any later attempts come through resume.
        again();
    }

    /// <summary>Fetches the materials or gems an action still lacks from the player's chests.</summary>
    /// <returns>The transaction state the caller must honor.</returns>
    private static ChestChargeRules.Step Pull(Player player, ItemDrop.ItemData item, string action,
        Action resume, Func<ChestChargeRules.PendingAction> identity)
    {
        // Fusing is paid in gems, not in the tier's material costs.
        if (action == FuseRequest)
            return PullGems(player, item, resume, identity);
        // With no cost information there is nothing to pull, so the action proceeds and the
        // station decides.
        if (!CostsOf(item, action, out var costs))
            return ChestChargeRules.Step.Proceed;
        var needs = new List<ChestCharge.Need>();
        foreach (var pay in costs)
        {
            // Only positive shortfalls become needs. For example, with 3 iron in the bag and a
            // cost of 5, a need of 2 is added under the shared name, with Quality -1.
            var missing = ChestChargeRules.Shortfall(CountByPrefab(player, pay.Prefab), pay.Amount);
            if (missing > 0) needs.Add(new() { Name = pay.Shared, Quality = -1, Amount = missing });
        }
        // Bring is called even with an empty needs list, and its returned step decides what
        // PayEnchant does next.
        return ChestCharge.Bring(player, item, needs, resume, null, true, identity);
    }

    /// <summary>
    /// Sums stack sizes of matching gems; for example, stacks of 2 and 1 give 3.
    /// </summary>
    private static int GemsIn(Container chest, string key)
    {
        int count = 0;
        foreach (var gem in chest.GetInventory().GetAllItems())
            if (GemKeyOf(gem) == key) count += gem.m_stack;
        return count;
    }

    /// <summary>
    /// Counts gems only in chests that are usable, not awaiting a link, and reported ready. This is
    /// the supply that can actually be taken now, and the await check below relies on it.
    /// </summary>
    private static long GemsReady(Player player, Container[] sources, string key)
    {
        long count = 0;
        foreach (var chest in sources)
            if (chest != null && chest.GetInventory() != null && ChestSource.Usable(chest, player)
                && !ChestLink.Awaiting(chest) && ChestLink.Ready(chest, true, false) != ChestLink.None)
                count += GemsIn(chest, key);
        return count;
    }

    /// <summary>
    /// Splits chests holding matching gems into pending ones (link still awaiting, recorded with
    /// id, count and distance) and ready ones (summed). ChestChargeRules.Awaited picks which
    /// pending chests to wait for. If none are picked this returns false, so PullGems pulls
    /// immediately.
    /// </summary>
    private static bool AwaitGems(Player player, ItemDrop.ItemData item, string key, int shortfall,
        Container[] sources, Action resume, Func<ChestChargeRules.PendingAction> identity)
    {
        long ready = 0;
        var pending = new List<ChestChargeRules.Source>();
        foreach (var chest in sources)
        {
            if (chest == null || chest.GetInventory() == null || !ChestSource.Usable(chest, player)) continue;
            var count = GemsIn(chest, key);
            if (count <= 0) continue;
            if (ChestLink.Awaiting(chest))
                pending.Add(new ChestChargeRules.Source { Id = chest.GetInstanceID(), Count = count,
                    Distance = Vector3.Distance(player.transform.position, chest.transform.position) });
            else if (ChestLink.Ready(chest, true, false) != ChestLink.None)
                ready += count;
        }
        var awaited = ChestChargeRules.Awaited(shortfall, ready, pending);
        if (awaited == null || awaited.Count == 0) return false;
        var chests = new List<Container>();
        // Only chests whose instance id was picked are readied and passed to Await.
        foreach (var chest in sources)
            if (chest != null && awaited.Contains(chest.GetInstanceID()))
            {
                ChestLink.Ready(chest, true, false);
                chests.Add(chest);
            }
        // The wait completes once bag gems plus gems in ready chests reach 3, the fuse
        // requirement. The second function names the first chosen chest that is no longer owned,
        // or null while all are still owned.
        return ChestCharge.Await(player, item, chests, identity,
            () => GemCount(player, key, false) + GemsReady(player, sources, key) >= 3,
            () =>
            {
                foreach (var chest in chests)
                    if (chest != null && !ChestLink.Owned(chest)) return ChestSource.NameOf(chest);
                return null;
            }, resume);
    }

    /// <summary>
    /// Checks in order. No gem key means nothing to pull: Proceed. Three or more in the bag:
    /// Proceed. Chest sourcing disabled: Refuse. Another fetch in flight: Wait. For example, 1 gem
    /// in the bag gives a shortfall of 2.
    /// </summary>
    private static ChestChargeRules.Step PullGems(Player player, ItemDrop.ItemData item,
        Action resume, Func<ChestChargeRules.PendingAction> identity)
    {
        var key = GemKeyOf(item);
        if (key.Length == 0) return ChestChargeRules.Step.Proceed;
        var shortfall = ChestChargeRules.Shortfall(GemCount(player, key, false), 3);
        if (shortfall <= 0) return ChestChargeRules.Step.Proceed;
        if (!ChestSource.Enabled(player)) return ChestChargeRules.Step.Refuse;
        if (ChestCharge.Fetching) return ChestChargeRules.Step.Wait;
        var tickets = new List<long>();
        var sources = ChestSource.Fresh(player);
        // Waiting on linked chests takes priority; the resume callback re-enters this method
        // later.
        if (AwaitGems(player, item, key, shortfall, sources, resume, identity))
            return ChestChargeRules.Step.Wait;
        // Chests in mode 1 are drained first, then chests in mode 2.
        for (int pass = 0; pass < 2 && shortfall > 0; pass++)
            foreach (var chest in sources)
            {
                if (shortfall <= 0 || chest == null || chest.GetInventory() == null) continue;
                var mode = ChestLink.ModeForCrafting(chest);
                // Because && binds tighter than ||, pass 0 skips everything but Direct chests and
                // pass 1 skips everything but Requests chests; chests in any other mode are never
                // used.
                if (pass == 0 && mode != ChestLink.Direct || pass == 1 && mode != ChestLink.Requests) continue;
                // Iterates a snapshot because moving gems to the bag can change the chest's item
                // list during the loop.
                foreach (var gem in chest.GetInventory().GetAllItems().ToArray())
                {
                    if (shortfall <= 0) break;
                    if (GemKeyOf(gem) != key) continue;
                    // Takes no more than needed; a shortfall of 2 against a stack of 5 takes 2.
                    var take = Math.Min(shortfall, gem.m_stack);
                    if (mode == ChestLink.Direct)
                        shortfall -= ChestCharge.MoveToBag(player, chest, gem, take, false);
                    else
                    {
                        var ticket = ChestLink.Take(chest, gem, take, null);
                        // Request-mode gems count only when a ticket is issued. Shortfall drops by
                        // the full amount even though the gems arrive later through the tracked
                        // tickets.
                        if (ticket != 0)
                        {
                            tickets.Add(ticket);
                            shortfall -= take;
                        }
                    }
                }
            }
        // Outstanding tickets mean Wait, with resume called later. Otherwise any gems still
        // missing refuse the fuse.
        if (ChestCharge.Track(item, tickets, resume)) return ChestChargeRules.Step.Wait;
        if (shortfall > 0) return ChestChargeRules.Step.Refuse;
        return ChestChargeRules.Step.Proceed;
    }

    /// <summary>
    /// Resolves EnchantRules.Cost(string, Tier) and the item's tier by reflection, then reads the
    /// Primary and Secondary resource and amount fields off the result. It returns false with an
    /// empty list on any missing piece or exception. It can return true with an empty list, which
    /// is why ChestsCover checks the count.
    /// </summary>
    private static bool CostsOf(ItemDrop.ItemData item, string action, out List<PayCost> costs)
    {
        costs = new List<PayCost>();
        var tierType = EquipmentType("Tier");
        var rule = tierType == null ? null
            : EquipmentMethod("EnchantRules", "Cost", new[] { typeof(string), tierType }, false);
        if (rule == null || !TryTier(item, out var tier)) return false;
        object cost;
        try { cost = rule.Invoke(null, new object[] { action, tier }); }
        catch (Exception) { return false; }
        if (cost == null) return false;
        var type = cost.GetType();
        // Absent fields read as null and are dropped by AddCost.
        AddCost(costs, type.GetField("PrimaryRes")?.GetValue(cost) as string, type.GetField("PrimaryAmount")?.GetValue(cost));
        AddCost(costs, type.GetField("SecondaryRes")?.GetValue(cost) as string, type.GetField("SecondaryAmount")?.GetValue(cost));
        return true;
    }

    private static void AddCost(List<PayCost> costs, string prefab, object amount)
    {
        // A non-int or non-positive amount, or an empty prefab, adds nothing. For example,
        // ("Iron", 5) adds one cost of 5 under Iron's shared name.
        var count = amount is int value ? value : 0;
        if (string.IsNullOrEmpty(prefab) || count <= 0) return;
        costs.Add(new PayCost { Prefab = prefab, Shared = SharedName(prefab), Amount = count });
    }

    /// <summary>
    /// TryGetTier has an out parameter: reflection writes the out value back into arguments[1],
    /// which is read after the call. A null tier counts as failure.
    /// </summary>
    private static bool TryTier(ItemDrop.ItemData item, out object tier)
    {
        tier = null;
        var read = EquipmentMethod("Rarity", "TryGetTier", null, false);
        if (read == null) return false;
        var arguments = new object[] { item, null };
        try { read.Invoke(null, arguments); }
        catch (Exception) { return false; }
        tier = arguments[1];
        return tier != null;
    }

    private static string SharedName(string prefab)
    {
        var resolve = EquipmentMethod("Enchant", "ResolveSharedName", null, false);
        // Falls back to the prefab itself, or to an empty string for null, so a cost always has a
        // name.
        if (resolve == null || string.IsNullOrEmpty(prefab)) return prefab ?? "";
        try { return resolve.Invoke(null, new object[] { prefab }) as string ?? prefab; }
        catch (Exception) { return prefab; }
    }

    /// <summary>
    /// Returns 0 when the bridge, player or inventory is missing or the call throws, so chests are
    /// asked to cover the full amount.
    /// </summary>
    private static int CountByPrefab(Player player, string prefab)
    {
        var count = EquipmentMethod("Enchant", "CountByPrefab", null, false);
        var inventory = player == null ? null : player.GetInventory();
        if (count == null || inventory == null) return 0;
        try { return (int)count.Invoke(null, new object[] { inventory, prefab }); }
        catch (Exception) { return 0; }
    }

    private static string GemKeyOf(ItemDrop.ItemData item)
    {
        var read = EquipmentMethod("Enchant", "GemKey", null, false);
        // An empty key means the item has no gem key, and PullGems then proceeds without pulling.
        if (read == null || item == null) return "";
        try { return read.Invoke(null, new object[] { item }) as string ?? ""; }
        catch (Exception) { return ""; }
    }

    /// <summary>
    /// Counts bag gems, then adds every fresh chest's gems when asked and chest sourcing is
    /// enabled. Unlike GemsReady, it ignores usability and link state, so this is a total, not what
    /// can be taken now.
    /// </summary>
    private static int GemCount(Player player, string key, bool chests)
    {
        if (player == null || key.Length == 0) return 0;
        int count = 0;
        foreach (var gem in player.GetInventory().GetAllItems())
            if (GemKeyOf(gem) == key) count += gem.m_stack;
        if (!chests || !ChestSource.Enabled(player)) return count;
        foreach (var chest in ChestSource.Fresh(player))
        {
            if (chest == null || chest.GetInventory() == null) continue;
            foreach (var gem in chest.GetInventory().GetAllItems())
                if (GemKeyOf(gem) == key) count += gem.m_stack;
        }
        return count;
    }

    private static readonly List<CanvasGroup> HiddenTabs = new List<CanvasGroup>();
    private static readonly List<ItemDrop.ItemData> RecyclePicks = new List<ItemDrop.ItemData>();
    private static string _search = "";
    private static (string Name, string Label, int Bag, ItemDrop.ItemData Item)[] _gemChoices = Array.Empty<(string, string, int, ItemDrop.ItemData)>();
    private static readonly List<ItemDrop.ItemData> Picks = new List<ItemDrop.ItemData>();
    private static readonly List<Piece> Nearby = new List<Piece>();
    private static readonly List<GameObject> Owned = new List<GameObject>();
    private static readonly List<KeyValuePair<RectTransform, Vector2>> ListTops = new List<KeyValuePair<RectTransform, Vector2>>();
    private static float _listBaseSize = -1f;
    /// <summary>
    /// RunEnchant clears this field and returns it as the action's result message.
    /// </summary>
    internal static string LastMessage = "";
    private static readonly ChangeGate<int> TabState = new ChangeGate<int>();
    private static readonly List<int> BatchCosts = new List<int>(),
        BatchHave = new List<int>();
    private static readonly Dictionary<ItemDrop.ItemData.ItemType, string> RecipeCategories = new Dictionary<ItemDrop.ItemData.ItemType, string>();
    private static readonly Dictionary<int, AmountLabel> Amounts = new Dictionary<int, AmountLabel>();
    private static readonly List<QueuedCraft> Queue = new List<QueuedCraft>();
    private static int _quantity = 1;
    private static readonly CraftQueueRules.AmountOverride NativeAmount = new CraftQueueRules.AmountOverride();
    private static CraftQueueRules.QuantityCache _maximum = new CraftQueueRules.QuantityCache();
    private static int _detailRevision = -1;
    private static readonly List<DetailCell> DetailCells = new List<DetailCell>();
    private static readonly List<KitButton> QueueChips = new List<KitButton>();
    private static readonly List<KitStat> CompareRows = new List<KitStat>();
    private static readonly List<KitStat> DetailStats = new List<KitStat>();
    private static readonly List<RectTransform> RequirementRows = new List<RectTransform>();
    private static readonly List<KitReqCell> RequirementCells = new List<KitReqCell>();
    /// <summary>
    /// These delegate fields hold one instance each, so every use passes the same delegate instead
    /// of converting the method group again.
    /// </summary>
    private static readonly Func<bool> ReadDetailCounts = RefreshDetailCounts;
    private static readonly Func<bool, bool> WriteDetail = RewriteDetail;
    private static readonly Action BuildDetailFallback = BuildSurfaceDetail;
    private static readonly Action DetailCountsReady = CompleteDetailCounts;
    private static readonly ChangeGate<(KitButton, float)> CraftProgress = new ChangeGate<(KitButton, float)>();
    private static OperationVersions OperationState = new OperationVersions();
    private static readonly ContentSnapshot OperationContent = new ContentSnapshot();
    private static readonly OperationEquipmentRules<ItemDrop.ItemData> EquippedState = new OperationEquipmentRules<ItemDrop.ItemData>();
    private static readonly Dictionary<string, Type> EquipmentTypes = new Dictionary<string, Type>();
    private static readonly Dictionary<string, MethodInfo> EquipmentMethods = new Dictionary<string, MethodInfo>();
    private static readonly Dictionary<KitPanel, OperationHeader> OperationTitles = new Dictionary<KitPanel, OperationHeader>();
    private static readonly OperationCacheRules<bool> ReadyCache = new OperationCacheRules<bool>();
    private static readonly OperationCacheRules<OperationItem> OperationItems = new OperationCacheRules<OperationItem>();
    private static readonly RectTransform[] DetailRoots = new RectTransform[3];
    private static SurfacePages Pages = new SurfacePages();
    private static bool _hostMeasureDirty = true;
    private static bool _filterPlacementDirty = true;
    private static readonly List<float> FilterMeasures = new List<float>();
    private static string _category = "All";
    private static string _surfaceTab = "Craft";
    private static readonly RecipeSurfaceState SurfaceState = new RecipeSurfaceState();
    private static readonly CraftingPanelRules.FollowGate Follow = new CraftingPanelRules.FollowGate();
    private static CraftingPanelRules.RecipeTabState<Recipe> CraftReturn = new CraftingPanelRules.RecipeTabState<Recipe>();
    private static readonly List<RecipeControl> RecipeControls = new List<RecipeControl>();
    private static readonly RecipeListState ListState = new RecipeListState();
    private static readonly ContentSnapshot SurfaceContent = new ContentSnapshot();
    private static readonly Dictionary<KitChip, string> SurfaceChips = new Dictionary<KitChip, string>();
    private static readonly Dictionary<CanvasGroup, float[]> NativeGroups = new Dictionary<CanvasGroup, float[]>();
    private static readonly HashSet<CanvasGroup> AddedGroups = new HashSet<CanvasGroup>();
    private static readonly Dictionary<Graphic, bool> NativeGraphics = new Dictionary<Graphic, bool>();
    /// <summary>
    /// Resolved once at type initialization; null if InventoryGui has no such method.
    /// </summary>
    private static readonly MethodInfo SetGroup = AccessTools.Method(typeof(InventoryGui), "SetActiveGroup", new[] { typeof(int), typeof(bool) });
    private static readonly CraftingPanelRules.LineSet FavouriteSet = new CraftingPanelRules.LineSet();
    private static readonly Dictionary<string, bool> GearStations = new Dictionary<string, bool>();
    private static readonly NeedsLines NeedsKept = new NeedsLines();
    private static readonly Dictionary<string, int> HaveCounts = new Dictionary<string, int>();
    private static int _haveRevision = -1;
    private static readonly List<string> NeedNames = new List<string>();
    private static readonly List<int> NeedLacking = new List<int>();
    private static readonly List<int> NeedHave = new List<int>();
    private static readonly List<ItemDrop.ItemData> NeedItems = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Builds (display name, lacking amount) pairs for entries still lacking. NeedNames and
    /// NeedLacking must be parallel lists of equal length.
    /// </summary>
    private static readonly Func<string> WriteNeeds = () =>
    {
        var lacking = new List<KeyValuePair<string, int>>();
        for (int i = 0; i < NeedNames.Count; i++)
            if (NeedLacking[i] > 0)
                lacking.Add(new KeyValuePair<string, int>(CraftingName(Localize(NeedNames[i])), NeedLacking[i]));
        return CraftingLayoutRules.NeedsLine(lacking);
    };

    /// <summary>
    /// Like WriteNeeds, but it also needs NeedHave and NeedItems to be parallel to NeedNames. It
    /// returns null, not an empty array, when nothing is lacking.
    /// </summary>
    private static readonly Func<object> WriteChips = () =>
    {
        var needs = new List<KitNeed>();
        for (int i = 0; i < NeedNames.Count; i++)
            if (NeedLacking[i] > 0)
                needs.Add(new KitNeed { Name = CraftingName(Localize(NeedNames[i])), Amount = NeedLacking[i],
                    Have = NeedHave[i], Icon = IconOf(NeedItems[i]) });
        return needs.Count != 0 ? needs.ToArray() : null;
    };

    private static readonly Vector3[] HostCorners = new Vector3[4];

    /// <summary>
    /// Matches rich-text tags such as &lt;b&gt;, &lt;/color&gt; or &lt;size=20&gt;, and the
    /// &lt;#rrggbb&gt; colour shorthand.
    /// </summary>
    private static readonly Regex CraftingMarkup = new Regex(@"</?[a-z][^>]*>|<#\w+>",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Matches the listed stems with an optional s, ed or ing suffix, so "Armours" matches with
    /// stem "armour".
    /// </summary>
    private static readonly Regex BritishWords = new Regex(
        @"\b(armour|colour|defence|offence|metre|centimetre|litre|favour|neighbour|behaviour|centre|travelling|cancelled|grey)(s|ed|ing)?\b",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Case-insensitive, so a stem matched in any case finds its American form, for example armour
    /// to armor.
    /// </summary>
    private static readonly Dictionary<string, string> AmericanSpellings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        { "armour", "armor" }, { "colour", "color" }, { "defence", "defense" }, { "offence", "offense" },
        { "metre", "meter" }, { "centimetre", "centimeter" }, { "litre", "liter" }, { "favour", "favor" },
        { "neighbour", "neighbor" }, { "behaviour", "behavior" }, { "centre", "center" },
        { "travelling", "traveling" }, { "cancelled", "canceled" }, { "grey", "gray" }
    };

    /// <summary>
    /// Index 0 is replaced by the localized Random label in SteerLabels.
    /// </summary>
    private static readonly string[] SteerNames = { "Any", "Offense", "Defense", "Utility" };

    [DefaultExecutionOrder(100)]
    private sealed partial class CraftViewport : MonoBehaviour
    {
        private KitList list;
        private ScrollRect scroll;
        private TextMeshProUGUI label;
        private TextMeshProUGUI sub;
        private bool grid;
        private bool dirty;
        private float width;
        /// <summary>
        /// Set on enable and on theme change, cleared by Measure.
        /// </summary>
        private bool themeChanged;

        /// <summary>
        /// Subscription is paired with OnDisable, so only enabled viewports react to theme changes.
        /// </summary>
        private void OnEnable()
        {
            CyriBex.Core.Theme.Changed += Restyle;
            themeChanged = true;
        }

        private void OnDisable()
        {
            CyriBex.Core.Theme.Changed -= Restyle;
        }

        private void Restyle()
        {
            themeChanged = true;
        }

        /// <summary>
        /// Must run before Show, because Measure uses scroll and label. The first cell is built
        /// here so the Label and Sub text components can be taken from its row; First throws if
        /// either is absent.
        /// </summary>
        internal void Init()
        {
            list = GetComponent<KitList>();
            scroll = GetComponent<ScrollRect>();
            AddCell();
            var texts = cells[0].Parts.Row.GetComponentsInChildren<TextMeshProUGUI>(true);
            label = texts.First(t => t.name == "Label");
            sub = texts.First(t => t.name == "Sub");
        }

        /// <summary>
        /// Each cell pairs a recipe row, a section header and a grid of four large slots. The slots
        /// are left-anchored 50 units apart, so slot 3 sits at x=150. All parts start hidden.
        /// </summary>
        private void AddCell()
        {
            var cell = new Cell { Parts = MakeRecipeRow(list), Header = CraftingSection(list.Content, "", null, false) };
            var tiles = new GameObject("Recipe tiles", typeof(RectTransform));
            cell.Grid = (RectTransform)tiles.transform;
            cell.Grid.SetParent(list.Content, false);
            for (int i = 0; i < 4; i++)
            {
                var slot = cell.Slots[i] = Kit.Slot(cell.Grid, SlotSize.Large);
                cell.Controls[i] = new RecipeControl { Control = slot };
                slot.navigation = new Navigation { mode = Navigation.Mode.Explicit };
                slot.gameObject.AddComponent<OperationNavigation>();
                var rect = (RectTransform)slot.transform;
                rect.anchorMin = rect.anchorMax = new Vector2(0f, 0.5f);
                rect.pivot = new Vector2(0f, 0.5f);
                rect.anchoredPosition = new Vector2(i * 50f, 0f);
            }
            cell.Parts.Row.gameObject.SetActive(false);
            cell.Header.gameObject.SetActive(false);
            cell.Grid.gameObject.SetActive(false);
            cells.Add(cell);
        }

        /// <summary>
        /// Stores the keys and layout mode, measures, and marks the view dirty. It paints
        /// immediately only when the canvas is not rebuilding layout or graphics; otherwise the
        /// dirty flag is left set.
        /// </summary>
        internal void Show(RecipeRowKey[] values, bool tiles)
        {
            keys = values;
            grid = tiles;
            Measure();
            dirty = true;
            if (!CanvasUpdateRegistry.IsRebuildingLayout() && !CanvasUpdateRegistry.IsRebuildingGraphics())
                Paint();
        }

        /// <summary>
        /// Records the viewport width and computes the row text width, floored at 1. It then sets
        /// each row's height from its label's preferred height and sub height, with a needs line
        /// counted only when the key has needs. The content is sized to the layout's total height.
        /// </summary>
        private void Measure()
        {
            width = scroll.viewport.rect.width;
            themeChanged = false;
            var textWidth = Math.Max(1f, RowMath.FixedTextWidth(width, 32f, ButtonMath.Height(ButtonSize.Medium), BatchGap));
            layout.Set(keys, grid, i => RowMath.FixedHeight(false, keys[i].Needs.Length > 0,
                label.GetPreferredValues(keys[i].Label, textWidth, float.PositiveInfinity).y,
                SubHeight(keys[i], textWidth), ButtonMath.Height(ButtonSize.Medium)));
            list.Content.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, layout.Height);
        }
    }
}
