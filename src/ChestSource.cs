using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Text;
using HarmonyLib;
using CyriBex.Content;
using CyriBex.Core;
using CyriBex.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    // Crafting reads nearby chests as part of you, so a recipe you can make
    // from your bags works the same from a chest and lights the same on the
    // build menu. The chest keeps its contents until the moment an ingredient
    // is actually taken — reading never moves a stack.
    internal static class ChestSource
    {
        // Who owns a chest, remembered per instance: built pieces cannot change
        // hands, so the component walk runs once for the run. ConditionalWeakTable
        // rather than GetComponentInParent on every call.
        private sealed class Owner
        {
            public Piece Piece;
        }

        private static readonly ConditionalWeakTable<Container, Owner> Owners =
            new ConditionalWeakTable<Container, Owner>();

        // Which chest preferences this mod reads, bound once.
        private static Func<Container, bool> _usedForCrafting;
        private static Func<Container, string> _name;

        private static void BindPreferences()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            // This walks from the end of the list, so the last matching assembly that has the type
            // is the one bound. The return after it means at most one is ever tried, even when
            // binding throws.
            for (int a = assemblies.Length - 1; a >= 0; a--)
            {
                if (assemblies[a].GetName().Name.StartsWith("cyribex.inventory", StringComparison.Ordinal))
                {
                    Type type = assemblies[a].GetType("CyriBex.Inventory.ChestPreferences", false);
                    if (type != null)
                    {
                        // Binds the chest accessor so ModeForCrafting is real; unset
                        // without it, which answers no for every chest.
                        ChestLink.Bind(assemblies[a].GetType("CyriBex.Inventory.ChestAccess", false));
                        try
                        {
                            _usedForCrafting = ChestPreferenceRules.Bind<Container, bool>(type, "UsedForCrafting");
                            _name = ChestPreferenceRules.Bind<Container, string>(type, "Name");
                        }
                        catch (Exception e)
                        {
                            // Only the exception type is logged. The delegates left unset make the
                            // code fall back to the stored flag and the chest's own name.
                            MwLog.Warn("Chest preference integration: " + e.GetType().Name);
                        }
                        return;
                    }
                }
            }
        }

        // Every registered container by its view, so a rebuilt or destroyed
        // chest can be taken back out of the grid.
        private static readonly Dictionary<ZNetView, Container> Containers =
            new Dictionary<ZNetView, Container>();

        private static Container[] _cached = new Container[0];
        private static string[] _labels = Array.Empty<string>();
        private static readonly ChestSourceRules.CountCache Counts =
            new ChestSourceRules.CountCache();
        private static readonly ChestGrid<Container> Grid = new ChestGrid<Container>();
        private static int _gridEpoch;
        /// <summary>
        /// This is set only for the length of a requirement check. Outside one it is null, so
        /// CountItems adds nothing from chests. It is ThreadStatic, so a check on another thread
        /// sees its own value.
        /// </summary>
        [ThreadStatic] private static Player _player;

        private sealed class FeedHit
        {
            // Exactly the query that produced this answer.
            internal int Epoch;
            /// <summary>
            /// The FeedRange that produced this answer; a different range makes it stale.
            /// </summary>
            internal float Range;
            /// <summary>
            /// Unscaled time after which the answer is stale.
            /// </summary>
            internal float Until;
            internal bool Linked;
            internal Container[] Chests;
        }

        private static ConditionalWeakTable<Component, FeedHit> FeedHits =
            new ConditionalWeakTable<Component, FeedHit>();
        private static string _described;

        // Which chests crafting may read depends on the preference and the
        // setting, not only on time — so the reach is computed with no
        // preference asked, and invalidated when either of those changes.
        private static float _nextSources;
        private static Player _cachedFor;
        private static Vector3 _cachedPosition;
        private static float _cachedRange;
        private static bool _cachedEnabled;
        private static int _revision;

        private static bool WorldChest(Container chest)
        {
            // A null Piece is remembered too, so a chest with no Piece above it is walked only
            // once. Entries go away with their chest.
            if (!Owners.TryGetValue(chest, out Owner owner))
            {
                owner = new Owner { Piece = chest.GetComponentInParent<Piece>() };
                Owners.Add(chest, owner);
            }
            return ChestSourceRules.WorldChest(
                owner.Piece != null,
                owner.Piece != null && owner.Piece.IsPlacedByPlayer());
        }

        // The fallback is the stored flag, read when no preference is bound.
        private static bool UsedForCrafting(Container chest)
        {
            // A chest for which WorldChest answers true is never used for crafting. The bound
            // preference and the stored flag are consulted only for the other chests.
            if (!WorldChest(chest))
            {
                return ChestPreferenceRules.Allowed(
                    chest,
                    _usedForCrafting,
                    c => c.m_nview != null && c.m_nview.IsValid()
                        && c.m_nview.GetZDO() != null
                        && c.m_nview.GetZDO().GetBool("mw.inventory.crafting", true));
            }
            return false;
        }

        internal static bool Enabled(Player player)
        {
            // Chests are only ever used for the local player, so remote players always get zero
            // from them.
            return Automation.UseChests && player != null && player == Player.m_localPlayer;
        }

        private static List<Container> InRange(Vector3 position, float range)
        {
            List<Container> result = new List<Container>();
            Grid.Near(position.x, position.y, position.z, range, result);
            return result;
        }

        internal static Container[] Near(
            Vector3 position,
            float range,
            Func<Container, bool> authorized = null,
            bool stationInput = false)
        {
            // The grid returns a coarse neighbourhood, and Within trims it to the sphere. Private
            // chests are refused whatever the access check says. The results are sorted closest
            // first.
            return InRange(position, range)
                .Where(c =>
                    c != null
                    && c.gameObject.activeInHierarchy
                    && NearbyObjects.Within(position, c.transform.position, range)
                    && (authorized == null || authorized(c))
                    && Safe(c, false, stationInput)
                    && c.m_privacy != Container.PrivacySetting.Private)
                .OrderBy(c => Vector3.Distance(position, c.transform.position))
                .ToArray();
        }

        // Every stationary container in Automation.FeedRange that may be consulted
        // for unattended station input, its closest first.
        internal static Container[] FeedSources(Component station)
            => FeedSources(station, out _);

        internal static Container[] FeedSources(Component station, out bool linked)
            => FeedSources(station, out linked, false);

        // stationInput carries a player choice to insert into a station.
        // Unattended automation passes false. A stationInput answer is never
        // cached, so neither caller reuses the other's result.
        internal static Container[] FeedSources(
            Component station,
            out bool linked,
            bool stationInput)
        {
            linked = false;
            // A station with no actor, or one outside its actor's ward, gets no chests, and that
            // answer is not cached either.
            if (!StationActor.For(station, out StationActor actor)
                || !actor.Ward(station.transform.position))
            {
                return new Container[0];
            }

            // A cached answer is reused only for the same grid epoch and the same FeedRange, and
            // only before its deadline. Registering or destroying any chest bumps the epoch, which
            // makes every cached answer stale.
            if (!stationInput
                && FeedHits.TryGetValue(station, out FeedHit hit)
                && ChestSourceRules.FeedFresh(
                    hit.Epoch, _gridEpoch, hit.Range, Automation.FeedRange,
                    Time.unscaledTime, hit.Until))
            {
                linked = hit.Linked;
                return hit.Chests;
            }

            // A station linked to a chest reads only that chest; otherwise every
            // chest in range is a candidate.
            ZDO target = StationActions.LinkedChest(station);
            // This is true whenever a link exists, even if the linked chest is not in range and
            // the result comes back empty.
            linked = target != null;

            Container[] result = Near(station.transform.position, Automation.FeedRange,
                c =>
                {
                    ZDO zdo = c.m_nview?.GetZDO();
                    return zdo != null
                        && StationActionRules.Linked(target != null, target == zdo)
                        && AutomationRules.FeedAccess(
                            true,
                            true,
                            actor.Chest(c),
                            c.m_checkGuardStone,
                            !c.m_checkGuardStone || actor.Ward(
                                c.transform.position));
                },
                stationInput);
            // A stationInput answer is returned before the cache is written, so automation never
            // reuses a player-insert answer.
            if (stationInput)
            {
                return result;
            }
            if (!FeedHits.TryGetValue(station, out hit))
            {
                FeedHits.Add(station, hit = new FeedHit());
            }
            hit.Epoch = _gridEpoch;
            hit.Range = Automation.FeedRange;
            // The cached answer lives one second of unscaled time, so pausing or slowing the game
            // does not stretch it.
            hit.Until = Time.unscaledTime + ChestSourceRules.FeedRefreshSeconds;
            hit.Linked = linked;
            hit.Chests = result;
            return result;
        }

        // Whether a chest may be read at all: it has an inventory, passes the
        // candidate rule, and its mode is not 0.
        private static bool Safe(
            Container container,
            bool crafting,
            bool stationInput = false)
        {
            if (container == null || container.GetInventory() == null)
            {
                return false;
            }
            if (!ChestSourceRules.Candidate(
                !ContainerAccess.Stationary(container),
                UsedForCrafting(container),
                false))
            {
                return false;
            }
            // Crafting asks ModeForCrafting; station feeds ask Mode with the stationInput choice.
            // Only 0 is refused, so every other value passes.
            int mode = crafting ? ChestLink.ModeForCrafting(container)
                : ChestLink.Mode(container, stationInput);
            // Only Mode 0 is refused.
            return mode != ChestLink.None;
        }

        // Which one chest is holding this craft back, if any: what to put in the
        // notice, and what to show while it waits. The closest busy chest that
        // holds one of the missing items is named.
        internal static string Busy(Player player, List<ChestCharge.Need> missing, bool waited)
        {
            if (!Enabled(player) || missing == null || missing.Count == 0)
            {
                return null;
            }

            Container result = null;
            float resultDistance = float.MaxValue;
            // The busy scan uses Reach(range, true), the same reach the source set is queried
            // with.
            float reach = ChestSourceRules.Reach(Automation.ChestRange, true);
            foreach (Container candidate in InRange(player.transform.position, reach))
            {
                if (candidate == null || !candidate.gameObject.activeInHierarchy)
                {
                    continue;
                }
                // This scan is private, so it must carry the rules the shared Near
                // query carries: the vicinity sphere and the candidate filters.
                if (candidate.GetInventory() == null
                    || !NearbyObjects.Within(
                        player.transform.position, candidate.transform.position, reach)
                    || !ChestSourceRules.Candidate(
                        !ContainerAccess.Stationary(candidate),
                        UsedForCrafting(candidate),
                        false)
                    || !candidate.CheckAccess(player.GetPlayerID())
                    || candidate.m_checkGuardStone
                        && !PrivateArea.CheckAccess(
                            candidate.transform.position, 0f, false, false))
                {
                    continue;
                }
                int mode = ChestLink.ModeForCrafting(candidate);
                if (!ChestSourceRules.Busy(
                    mode == ChestLink.None,
                    mode == ChestLink.Direct,
                    ChestLink.Owned(candidate),
                    ContainerAccess.OpenElsewhere(candidate),
                    waited))
                {
                    continue;
                }
                // A busy chest that holds none of the missing items is never named.
                bool holds = false;
                foreach (ChestCharge.Need need in missing)
                {
                    if (candidate.GetInventory().CountItems(need.Name, need.Quality) > 0)
                    {
                        holds = true;
                        break;
                    }
                }
                // Squared distances keep the order without a square root. On a tie, the first
                // chest found is kept.
                float distance =
                    (candidate.transform.position - player.transform.position).sqrMagnitude;
                if (holds && distance < resultDistance)
                {
                    resultDistance = distance;
                    result = candidate;
                }
            }
            return result == null ? null : NameOf(result);
        }

        // Show a notice only while the inventory grid is open.
        internal static void OnWindow(string text)
        {
            if (InventoryGui.IsVisible() && Localization.instance != null)
            {
                WindowNotice.Show(Localization.instance.Localize(text));
            }
        }

        // The preference's display name, or the chest's own name.
        internal static string NameOf(Container chest)
        {
            try
            {
                // Any exception from the bound name falls back to the chest's own localized name.
                if (_name != null)
                {
                    return _name(chest);
                }
            }
            catch (Exception)
            {
            }
            return Localization.instance.Localize(chest.m_name);
        }

        // What the player may touch while "Use nearby chests" is on: a chest
        // in reach they have access to, with no ward over it.
        internal static bool Usable(Container container, Player player)
            => Eligible(container, player, true);

        internal static bool Matches(ItemDrop.ItemData item, string name, int quality)
        {
            return item != null
                && item.m_shared != null
                && item.m_shared.m_name == name
                && (quality < 0 || item.m_quality == quality)
                && item.m_worldLevel >= Game.m_worldLevel;
        }

        internal static Container[] Fresh(Player player)
        {
            Invalidate();
            return Sources(player);
        }

        // What the sources in mode 1 hold of an item.
        internal static int CountDirect(Player player, string name, int quality = -1)
        {
            if (!Enabled(player))
            {
                return 0;
            }
            // The total is summed in long and capped, so many full chests cannot overflow the int
            // result.
            long total = 0;
            foreach (Container chest in Sources(player))
            {
                if (chest != null && chest.GetInventory() != null
                    && ChestLink.ModeForCrafting(chest) == ChestLink.Direct)
                {
                    total += chest.GetInventory().CountItems(name, quality);
                }
            }
            return (int)Math.Min(int.MaxValue, total);
        }

        private static bool Eligible(Container container, Player player,
            bool held)
        {
            if (!Enabled(player) || container == null
                || !container.gameObject.activeInHierarchy
                || !NearbyObjects.Within(player.transform.position,
                    container.transform.position,
                    ChestSourceRules.Reach(Automation.ChestRange, held)))
            {
                return false;
            }
            return Safe(container, true) && container.CheckAccess(player.GetPlayerID())
                && (!container.m_checkGuardStone || PrivateArea.CheckAccess(
                    container.transform.position, 0f, false, false));
        }

        private static string Skipped(Container container, Player player)
        {
            if (!Enabled(player))
            {
                return "Use nearby chests is off";
            }
            if (container == null || container.m_nview == null)
            {
                return "no view";
            }
            if (!container.gameObject.activeInHierarchy)
            {
                return "inactive (not loaded)";
            }
            if (!NearbyObjects.Within(player.transform.position,
                container.transform.position,
                ChestSourceRules.Reach(Automation.ChestRange, false)))
            {
                return "outside the range";
            }
            if (container.GetInventory() == null)
            {
                return "no inventory yet";
            }
            if (!ChestSourceRules.Candidate(
                !ContainerAccess.Stationary(container),
                UsedForCrafting(container),
                false))
            {
                // The third reason is reached only for a stationary chest that WorldChest answers
                // true for.
                return !ContainerAccess.Stationary(container) ? "moves (ship or wagon)"
                    : !WorldChest(container) ? "Used for crafting is off"
                    : "not player-placed";
            }
            if (!container.CheckAccess(player.GetPlayerID()))
            {
                return "no access";
            }
            if (container.m_checkGuardStone && !PrivateArea.CheckAccess(
                container.transform.position, 0f, false, false))
            {
                return "warded";
            }
            // These checks run in the same order as Eligible, but always against Reach(range,
            // false).
            return ChestLink.ModeForCrafting(container) == ChestLink.None
                ? "no usable mode (in use by another player, not handed over, or beyond the request reach)"
                : null;
        }

        private static void Describe(Player player, Container[] sources)
        {
            float range = Automation.ChestRange;
            StringBuilder why = new StringBuilder();
            why.Append("crafting chests: range=").Append(range)
                .Append(" sources=").Append(sources.Length);
            // Only chests close enough to explain, and only the ones refused.
            foreach (Container chest in InRange(player.transform.position, range * 1.5f))
            {
                if (Array.IndexOf(sources, chest) >= 0)
                {
                    continue;
                }
                string reason = Skipped(chest, player);
                if (reason != null)
                {
                    why.Append(" | ")
                        .Append(Math.Round(Vector3.Distance(player.transform.position, chest.transform.position), 1))
                        .Append(" m: ").Append(reason);
                }
            }
            string text = why.ToString();
            // An unchanged description is not logged again.
            if (text == _described)
            {
                return;
            }
            _described = text;
            Vector3 at = player.transform.position;
            MwLog.Debug(text + " origin=" + (int)at.x + "," + (int)at.y + "," + (int)at.z);
        }

        internal static int Revision(Player player)
        {
            // The sources are refreshed first, so the revision reflects any change due by the
            // throttle.
            Sources(player);
            return _revision;
        }

        private static Container[] Sources(Player player)
        {
            // Any player other than the local one gets an empty set, and the cache is left as it
            // was.
            if (player == null || player != Player.m_localPlayer)
            {
                return Array.Empty<Container>();
            }
            bool enabled = Enabled(player);
            // The distance AND the flag decide the reach, and both move on their own.
            Vector3 delta = player.transform.position - _cachedPosition;
            bool moved = _cachedFor != player;
            bool rangeChanged = _cachedRange != Automation.ChestRange;
            if (ChestSourceRules.Recompute(
                Time.unscaledTime, _nextSources, moved, _cachedEnabled != enabled,
                rangeChanged, delta.x, delta.y, delta.z))
            {
                // Chests already in the previous set are checked against Reach(range, true), the
                // reach the grid query uses. Newly seen chests are checked against Reach(range,
                // false). A different player or a range change drops the previous set, so every
                // chest is judged fresh.
                Container[] held = moved || rangeChanged
                    ? Array.Empty<Container>()
                    : _cached;
                Container[] next = enabled ? InRange(
                    player.transform.position,
                    ChestSourceRules.Reach(Automation.ChestRange, true))
                    .Where(c => Eligible(c, player, Array.IndexOf(held, c) >= 0))
                    .OrderBy(c => c.GetInstanceID())
                    .ToArray() : Array.Empty<Container>();
                // Labels are committed player state; an edit to one does not change
                // eligibility, so keep a cheap label view and bump revision when it
                // changes.
                string[] labels = next.Select(c => c.m_nview.GetZDO().GetString("mw.inventory.label", "")).ToArray();
                // The revision bumps, and the count cache is cleared, when the set, a label, the
                // player, the enabled flag or the range changes. A label edit alone bumps the
                // revision without logging a new description.
                if (ChestSourceRules.Bump(
                    _cached.SequenceEqual(next), _labels.SequenceEqual(labels),
                    moved, _cachedEnabled != enabled, rangeChanged))
                {
                    _revision++;
                    Counts.Clear();
                }
                if (moved || rangeChanged || !_cached.SequenceEqual(next))
                {
                    Describe(player, next);
                }
                _cached = next;
                _labels = labels;
                // Recomputation is throttled to every 0.5 s of unscaled time unless something
                // forces it earlier. Invalidate zeroes this deadline.
                _nextSources = Time.unscaledTime + ChestSourceRules.RefreshSeconds;
                _cachedFor = player;
                _cachedPosition = player.transform.position;
                _cachedRange = Automation.ChestRange;
                _cachedEnabled = enabled;
            }
            return _cached;
        }

        internal static void Invalidate()
        {
            // Invalidate also bumps the revision and clears counts even when nothing changed, so
            // anything keyed on the revision is rebuilt.
            _nextSources = 0;
            _revision++;
            Counts.Clear();
        }

        private static bool Watched(Inventory inventory)
        {
            Player local = Player.m_localPlayer;
            // Only the local player's inventory or one of the cached sources triggers Invalidate.
            // Changes to other inventories are ignored.
            return ChestSourceRules.Watched(
                inventory,
                local != null ? local.GetInventory() : null,
                _cached,
                chest => chest == null ? null : chest.GetInventory());
        }

        // What the player and their usable chests hold, then every held item
        // that is shown as itself.
        internal static void Content(Player player, ContentSnapshot look)
        {
            if (player == null)
            {
                return;
            }
            Add(look, player.GetInventory());
            // Mark(0) follows the held items and Mark(1) follows the chest contents, so the
            // snapshot can tell the two apart. Only held items are offered as items.
            look.Mark(0);
            foreach (Container chest in Sources(player))
            {
                if (chest == null || chest.GetInventory() == null)
                {
                    continue;
                }
                Add(look, chest.GetInventory());
            }
            look.Mark(1);
            List<ItemDrop.ItemData> held = player.GetInventory().GetAllItems();
            for (int i = 0; i < held.Count; i++)
            {
                ItemDrop.ItemData item = held[i];
                if (item != null && item.m_shared != null
                    && ChestSourceRules.ShownAsItself(item.m_shared.m_maxQuality))
                {
                    look.Item(item);
                }
            }
        }

        private static void Add(ContentSnapshot look, Inventory inventory)
        {
            List<ItemDrop.ItemData> all = inventory.GetAllItems();
            for (int i = 0; i < all.Count; i++)
            {
                ItemDrop.ItemData item = all[i];
                if (item != null && item.m_shared != null)
                {
                    look.Add(item.m_shared.m_name, item.m_stack, item.m_quality,
                        item.m_worldLevel);
                }
            }
        }

        internal static int Count(Player player, string name, int quality = -1)
        {
            if (!Enabled(player))
            {
                return 0;
            }
            Container[] sources = Sources(player);
            // The world level is handed over before checking Complete. The totals for every item
            // are built once per clear, and each later query reads from them.
            Counts.UseWorld(Game.m_worldLevel);
            if (!Counts.Complete)
            {
                for (int c = 0; c < sources.Length; c++)
                {
                    Inventory inventory = sources[c] == null ? null : sources[c].GetInventory();
                    // A source whose inventory is not loaded yet adds nothing to the totals.
                    if (inventory == null)
                    {
                        continue;
                    }
                    // GetAllItems returns the inventory's own list, no copy.
                    List<ItemDrop.ItemData> all = inventory.GetAllItems();
                    for (int i = 0; i < all.Count; i++)
                    {
                        ItemDrop.ItemData item = all[i];
                        if (item?.m_shared == null)
                            continue;
                        Counts.Add(item.m_shared.m_name, item.m_quality,
                            item.m_stack, item.m_worldLevel, Game.m_worldLevel);
                    }
                }
                Counts.Finish();
            }
            return Counts.Get(name, quality);
        }

        internal static void Init()
        {
            BindPreferences();
            Harmony harmony = new Harmony("miteren.cyribex.crafting.chests");
            harmony.PatchAll(typeof(Patches));
            harmony.PatchAll(typeof(ConsumePatches));
            LedgerTrack.Patch(harmony, "crafting chest sources");
            // This restores every static to its start state. FeedHits is replaced rather than
            // cleared because ConditionalWeakTable on .NET Framework 4.7.2 has no Clear.
            Ledger.Add("crafting chest source state", () =>
            {
                _described = null;
                Containers.Clear();
                Grid.Clear();
                // Resetting the epoch to 0 is harmless, because the new FeedHits table holds no
                // old answers.
                _gridEpoch = 0;
                FeedHits = new ConditionalWeakTable<Component, FeedHit>();
                _player = null;
                _cached = Array.Empty<Container>();
                Invalidate();
                _cachedFor = null;
                _labels = Array.Empty<string>();
                _usedForCrafting = null;
                _name = null;
                ChestLink.Clear();
            });
            ChestCharge.Init();
        }


        // What a craft or build needs, counted over the inventory AND what the
        // player's own usable chests hold. Transpiled into the requirement
        // checks, so the recipe screen lights exactly what a press will fetch.
        private static int CountItems(Inventory inventory, string name, int quality, bool matchWorldLevel)
        {
            return (int)Math.Min(int.MaxValue,
                Math.Max(0, inventory.CountItems(name, quality, matchWorldLevel))
                + (long)Count(_player, name, quality)
                + (_player != null ? ChestCharge.SetAside(name, quality) : 0));
        }

        // The `onlyOneIngredient` loop in Player.GetFirstRequiredItem, against
        // what a chest holds as well.
        private static ItemDrop.ItemData FirstIngredient(Player player, Inventory inventory,
            Recipe recipe, int qualityLevel, int multiplier, out int amount, out int extra)
        {
            amount = 0;
            extra = 0;
            CraftingStation station = player.GetCurrentCraftingStation();
            foreach (Piece.Requirement requirement in recipe.m_resources)
            {
                if (requirement?.m_resItem == null)
                {
                    continue;
                }
                // With a station, only requirements whose upgrader flag equals the station's
                // count. Without a station, upgrader resources are skipped.
                if (station != null ? station.m_upgrader != requirement.m_upgraderResource
                    : requirement.m_upgraderResource)
                {
                    continue;
                }
                ItemDrop.ItemData.SharedData shared = requirement.m_resItem.m_itemData.m_shared;
                // The multiply is done in long. For example, 100 per item × a multiplier of
                // 30,000,000 gives 3,000,000,000, which exceeds int.MaxValue, so that requirement
                // is skipped rather than wrapped.
                long raw = (long)requirement.GetAmount(qualityLevel) * multiplier;
                if (raw <= 0 || raw > int.MaxValue)
                {
                    // Zero needs nothing; more than the game's count can ever say is refused
                    // rather than truncated.
                    continue;
                }
                int needed = (int)raw;
                // Qualities are tried from 0 upward, and the first quality that held items plus
                // chests can cover wins. If it is covered but no matching item can be found, the
                // search goes on to the next quality.
                for (int q = 0; q <= shared.m_maxQuality; q++)
                {
                    if (ChestChargeRules.Covers(
                        inventory.CountItems(shared.m_name, q),
                        Count(player, shared.m_name, q), needed))
                    {
                        // A carried item is preferred. Otherwise the first match in source order
                        // is returned, so the item can come from a chest.
                        ItemDrop.ItemData carried = inventory.GetItem(shared.m_name, q);
                        if (carried == null)
                        {
                            foreach (Container chest in Sources(player))
                            {
                                carried = chest.GetInventory().GetAllItems().FirstOrDefault(
                                    i => Matches(i, shared.m_name, q));
                                if (carried != null)
                                {
                                    break;
                                }
                            }
                        }
                        if (carried != null)
                        {
                            amount = needed;
                            extra = requirement.m_extraAmountOnlyOneIngredient;
                            return carried;
                        }
                    }
                }
            }
            return null;
        }

        // What a one-ingredient recipe needs beyond the held items, or null when
        // none of its ingredients is coverable; empty means already in hand.
        private static List<ChestCharge.Need> OneMissing(
            Player player, Recipe recipe, int quality, int times)
        {
            ItemDrop.ItemData carried = FirstIngredient(
                player, player.GetInventory(), recipe, quality, times,
                out int needed, out _);
            if (carried == null)
            {
                return null;
            }
            // The shortfall is measured against held items only, at the quality of the item that
            // was found.
            int shortfall = ChestChargeRules.Shortfall(
                player.GetInventory().CountItems(carried.m_shared.m_name, carried.m_quality), needed);
            return shortfall == 0 ? new List<ChestCharge.Need>()
                : new List<ChestCharge.Need>
                {
                    new ChestCharge.Need
                    {
                        Name = carried.m_shared.m_name,
                        Quality = carried.m_quality,
                        Amount = shortfall
                    }
                };
        }

        // A piece may be placed when a chest can supply it as well as from hand.
        private static bool PlacementRequirements(
            Player player, Piece piece, Player.RequirementMode mode)
        {
            // Only CanBuild may lean on chest supply. Every other mode stays held-items-only.
            return player.HaveRequirements(piece, mode)
                || (mode == Player.RequirementMode.CanBuild
                    && ChestSupply.CanAwaitPlacement(player, piece));
        }

        // "Build for free" still means nothing is taken.
        private static void ConsumePlacementResources(
            Player player, Piece.Requirement[] requirements, int qualityLevel,
            int itemQuality, int multiplier)
        {
            if (!player.PlacementCostDisabled)
            {
                player.ConsumeResources(requirements, qualityLevel, itemQuality, multiplier);
            }
        }

        // The next piece was paid from the chest: restamp the place press while
        // the same piece is still selected in place mode.
        internal static void Again(Player player, Piece piece)
        {
            if (player != null && player == Player.m_localPlayer && player.InPlaceMode()
                && player.GetSelectedPiece() == piece && player.m_placementGhost != null)
            {
                // Setting the press time to now lets the held place press count again for the next
                // piece.
                player.m_placePressedTime = Time.time;
            }
        }

        [HarmonyPatch]
        private static class Patches
        {
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Container), "Awake")]
            private static void Created(Container __instance) { Register(__instance); }

            // A chest may be rebuilt from Load rather than Awake. Registering there
            // is idempotent.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Container), nameof(Container.Load))]
            private static void Loaded(Container __instance) { Register(__instance); }

            internal static void Register(Container container)
            {
                if (container.m_nview == null)
                {
                    return;
                }
                // Seeing the same instance again returns early, so Awake followed by Load
                // registers once.
                if (Containers.TryGetValue(container.m_nview, out Container previous))
                {
                    if (previous == container)
                    {
                        return;
                    }
                    // A container rebuilt on the same view replaces the old entry;
                    // the old one must leave the grid too.
                    Grid.Remove(previous);
                }
                Containers[container.m_nview] = container;
                // Only stationary chests enter the grid. Every chest still goes into Containers,
                // so destroying it is found.
                if (ContainerAccess.Stationary(container))
                {
                    Vector3 p = container.transform.position;
                    Grid.Add(container, p.x, p.y, p.z);
                }
                Invalidate();
                // Any change to the grid makes every cached feed answer stale.
                ChestSource._gridEpoch++;
            }

            // A destroyed chest must not linger as something a player can still
            // craft from or preview on.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(ZNetView), nameof(ZNetView.OnDestroy))]
            private static void Destroyed(ZNetView __instance)
            {
                if (!Containers.TryGetValue(__instance, out Container chest))
                {
                    return;
                }
                // This runs as a prefix, so the chest leaves the grid and the map before the view
                // is torn down.
                Grid.Remove(chest);
                Containers.Remove(__instance);
                Invalidate();
                ChestSource._gridEpoch++;
            }

            // Fires on the holder of the inventory whatever the change was.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(Inventory), nameof(Inventory.Changed))]
            private static void InventoryChanged(Inventory __instance)
                { if (Watched(__instance)) { Invalidate(); } }

            // Properties changed beside the inventory need an explicit refresh at
            // the boundaries where UI can read the derived answer next.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.Show))]
            private static void InventoryOpen() { Invalidate(); }

            [HarmonyPostfix]
            [HarmonyPatch(typeof(BuildUi), nameof(BuildUi.OpenBuildMenu))]
            private static void BuildOpen() { Invalidate(); }

            // A build cost the chests cover is shown as covered.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
            private static void BuildCost(Transform elementRoot, Piece.Requirement req,
                Player player, bool craft, int quality, int craftMultiplier)
            {
                if (craft || elementRoot == null || req == null
                    || req.m_resItem == null || !Enabled(player))
                {
                    return;
                }
                string name = req.m_resItem.m_itemData.m_shared.m_name;
                // Only build costs are recoloured, since craft is true for recipes. The count
                // ignores quality.
                if (!ChestSourceRules.CostCovered(
                    player.GetInventory().CountItems(name), Count(player, name),
                    req.GetAmount(quality) * craftMultiplier))
                {
                    return;
                }
                Transform amount = elementRoot.Find("res_amount");
                TMP_Text amountText = amount == null ? null : amount.GetComponent<TMP_Text>();
                if (amountText != null)
                {
                    amountText.color = Color.white;
                }
            }

            // Whether a craft will actually charge the player for its
            // ingredients. "no cost" is a real cheat mode, and a craft free of
            // charge has nothing to fetch.
            private static bool Costs(Player player)
            {
                return !player.NoCostCheat()
                    && (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost));
            }

            // The level a craft is charged at: the upgrade's next quality, or 1.
            private static int Level(InventoryGui gui)
                => gui.m_craftUpgradeItem != null ? gui.m_craftUpgradeItem.m_quality + 1 : 1;

            // How many this press crafts.
            private static int Times(InventoryGui gui) => gui.m_multiCrafting ? gui.m_multiCraftAmount : 1;

            // Prefix DoCrafting itself: the chests are charged for the craft
            // that is actually being made.
            [HarmonyPrefix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
            private static bool CraftNow(InventoryGui __instance, Player player, bool __runOriginal = true)
            {
                // When another prefix has already skipped the original, this keeps it skipped.
                if (!__runOriginal || ForgeQuality.Blocked(
                    __instance.m_craftUpgradeItem, player.GetCurrentCraftingStation()))
                {
                    return false;
                }
                if (!ChestChargeRules.MayCraft(__instance.m_dragItem != null))
                {
                    return false;
                }
                // Invalidate runs before the counts below are read, so they reflect the current
                // chests.
                Invalidate();
                Recipe recipe = __instance.m_craftRecipe;
                // With no recipe, no chest use or no charge, vanilla runs untouched.
                if (recipe == null || !Enabled(player) || !Costs(player))
                {
                    return true;
                }
                // Repeats the same craft once the charge completes, if the same
                // recipe and upgrade are still selected and the timer is idle.
                ItemDrop.ItemData upgrade = __instance.m_craftUpgradeItem;
                // The captured recipe and upgrade make the repeat fire only while that same
                // selection stands and the timer is below zero.
                Action repeat = () =>
                {
                    InventoryGui gui = InventoryGui.instance;
                    if (gui != null && InventoryGui.IsVisible()
                        && gui.m_craftRecipe == recipe && gui.m_craftUpgradeItem == upgrade
                        && gui.m_craftTimer < 0)
                    {
                        // The timer is set only here, when the guard above holds.
                        gui.m_craftTimer = float.MaxValue;
                    }
                };

                if (recipe.m_requireOnlyOneIngredient)
                {
                    int level = Level(__instance);
                    List<ChestCharge.Need> missing = OneMissing(player, recipe, level, Times(__instance));
                    // Null means no ingredient is coverable; an empty list means the held items
                    // already cover it.
                    if (missing == null)
                    {
                        // Every ingredient is short, so the craft is refused.
                        return false;
                    }
                    ChestChargeRules.Step bring = ChestCharge.Bring(
                        player, recipe, missing, repeat, null, false, CraftIdentity);
                    if (bring == ChestChargeRules.Step.Refuse)
                    {
                        ChestCharge.TellBusy(player, missing, false);
                    }
                    // Only Proceed lets vanilla craft. Refuse and any other step skip the
                    // original.
                    return bring == ChestChargeRules.Step.Proceed;
                }
                return ChestCharge.Begin(player, recipe, recipe.m_resources,
                    Level(__instance), -1, Times(__instance), repeat, true, CraftIdentity);
            }

            // The global UI owner's current queueable action.
            private static ChestChargeRules.PendingAction CraftIdentity()
            {
                InventoryGui gui = InventoryGui.instance;
                Player player = Player.m_localPlayer;
                if (gui == null || player == null)
                {
                    return null;
                }
                return ChestChargeRules.PendingAction.Craft(
                    player, !player.IsDead(), player.GetCurrentCraftingStation(), InventoryGui.IsVisible(),
                    gui.m_craftRecipe, gui.m_craftUpgradeItem, gui.m_selectedRecipe.Recipe,
                    gui.m_selectedRecipe.ItemData, Times(gui));
            }

            // Whatever queue was running ends here whether it finished or not —
            // early returns and exceptions both land here.
            [HarmonyFinalizer]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
            private static void CraftDone() { ChestCharge.End(); }

            // Vanilla refuses before the coroutine starts when the HELD items
            // cannot pay, so the press fetches what is missing itself.
            [HarmonyPostfix]
            [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnCraftPressed))]
            private static void CraftPressed(InventoryGui __instance, bool __runOriginal = true)
            {
                if (!__runOriginal || !ChestChargeRules.MayCraft(__instance.m_dragItem != null))
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                Recipe recipe = __instance.m_craftRecipe;
                // The press is acted on only while the craft timer is exactly 0 and a recipe is
                // selected.
                if (__instance.m_craftTimer != 0 || recipe == null
                    || !Enabled(player) || !Costs(player))
                {
                    return;
                }
                if (recipe.m_requireOnlyOneIngredient)
                {
                    int level = Level(__instance);
                    List<ChestCharge.Need> missing = OneMissing(player, recipe, level, Times(__instance));
                    if (missing != null)
                    {
                        ChestCharge.Bring(player, recipe, missing, null, null, false, null);
                    }
                    return;
                }
                ChestCharge.Secure(player, recipe,
                    ChestCharge.Missing(
                        player, recipe.m_resources,
                        Level(__instance), -1, Times(__instance)),
                    null, null, null);
            }

            [HarmonyPrefix]
            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
            private static bool PlaceNow(Player __instance, Piece piece,
                bool __runOriginal = true)
            {
                if (!__runOriginal)
                {
                    return false;
                }
                if (piece == null || !Enabled(__instance))
                {
                    return true;
                }
                Invalidate();
                // "build for free" needs nothing, so charging would take what
                // the player chose not to spend.
                if (__instance.PlacementCostDisabled
                    || ZoneSystem.instance != null
                    && ZoneSystem.instance.GetGlobalKey(piece.FreeBuildKey()))
                {
                    return true;
                }
                // The held-items check is handed over as a delegate, so it runs only if
                // PlacementStands needs it.
                if (!ChestSourceRules.PlacementStands(false, false,
                    () => __instance.HaveRequirements(piece, Player.RequirementMode.CanBuild)))
                {
                    return false;
                }
                // Placement charges at quality level 0 and any item quality, one time. When the
                // charge completes, Again restamps the press.
                return ChestCharge.Begin(__instance, piece, piece.m_resources, 0, -1, 1, () => Again(__instance, piece), false, null);
            }

            // Runs last, after the original and every other postfix decided.
            [HarmonyPostfix]
            [HarmonyPriority(Priority.Last)]
            [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece))]
            private static void Placed(bool __result)
            {
                if (__result)
                {
                    ChestCharge.Arm();
                }
                else
                {
                    ChestCharge.End();
                }
            }

            // Vanilla places only when HaveRequirements (held items only)
            // passes, and consumes inside the same expression — so a piece
            // buildable from a chest would never be placed. Patch the
            // expression itself.
            [HarmonyTranspiler]
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacement))]
            private static IEnumerable<CodeInstruction> PlacementCharge(
                IEnumerable<CodeInstruction> instructions)
            {
                // The held-items check and the consume call in UpdatePlacement are swapped for
                // static methods that take the player first. The instance call then becomes a
                // plain call over the same stack.
                MethodInfo consume = AccessTools.Method(
                    typeof(Player), nameof(Player.ConsumeResources));
                MethodInfo have = AccessTools.Method(typeof(Player), nameof(Player.HaveRequirements),
                    new[] { typeof(Piece), typeof(Player.RequirementMode) });
                int replaced = 0;
                int prechecks = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(consume))
                    {
                        // Call replaces Callvirt, because the target is now static.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ChestSource), nameof(ConsumePlacementResources));
                        ++replaced;
                    }
                    else if (instruction.Calls(have))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ChestSource), nameof(PlacementRequirements));
                        ++prechecks;
                    }
                    yield return instruction;
                }
                // Exactly one of each is expected. Anything else throws, and the patch is dropped
                // rather than half applied.
                if (replaced != 1)
                {
                    throw new InvalidOperationException("Chest charge: expected one resource consume call in placement, found " + replaced);
                }
                if (prechecks != 1)
                {
                    throw new InvalidOperationException("Chest charge: expected one requirement check in placement, found " + prechecks);
                }
            }

            // While a requirement check runs, the transpiled count reads the
            // chests of the player being checked; the previous value is restored
            // when it ends.
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
            [HarmonyPrefix]
            private static void BeginRecipe(Player __instance, Recipe piece, out Player __state)
            {
                // The previous value goes into __state and the finalizer restores it, so a nested
                // requirement check cannot leave the outer one reading the wrong player. The
                // finalizer also runs when the original throws.
                __state = _player;
                _player = Enabled(__instance) ? __instance : null;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
            [HarmonyPrefix]
            private static void BeginPiece(Player __instance, out Player __state)
            {
                __state = _player;
                _player = Enabled(__instance) ? __instance : null;
            }

            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
            [HarmonyFinalizer]
            private static void End(Player __state) { _player = __state; }
            [HarmonyPatch(typeof(Player), "GetFirstRequiredItem")]
            [HarmonyPostfix]
            private static void FirstRequired(Player __instance, Inventory inventory, Recipe recipe,
                int qualityLevel, ref int amount, ref int extraAmount, int craftMultiplier,
                ref ItemDrop.ItemData __result)
            {
                // This only fills in when vanilla found nothing, and only for one-ingredient
                // recipes.
                if (__result != null || recipe == null || !recipe.m_requireOnlyOneIngredient
                    || !Enabled(__instance))
                {
                    return;
                }
                __result = FirstIngredient(__instance, inventory, recipe, qualityLevel,
                    craftMultiplier, out amount, out extraAmount);
            }
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
            [HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[] { typeof(Piece), typeof(Player.RequirementMode) })]
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Counts(IEnumerable<CodeInstruction> instructions)
            {
                // Every Inventory.CountItems call in the two requirement checks becomes a static
                // call to CountItems here. The stack already holds the inventory and then the
                // three arguments, so the replacement must keep that exact parameter list with the
                // inventory first.
                MethodInfo count = AccessTools.Method(typeof(Inventory), nameof(Inventory.CountItems));
                int replaced = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.Calls(count))
                    {
                        // Call replaces Callvirt, because CountItems here is static.
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = AccessTools.Method(typeof(ChestSource), nameof(CountItems));
                        ++replaced;
                    }
                    yield return instruction;
                }
                // Zero would leave every count at the held-items-only value, so a
                // renamed method fails loudly at patch time instead.
                if (replaced != 1)
                {
                    throw new InvalidOperationException("Chest counts: expected one item count call per requirement check, found " + replaced);
                }
            }
        }

        // Vanilla takes the whole requirement list, held items only. Whatever
        // the held items miss is taken from the nearby chests first.
        private static class ConsumePatches
        {
            [HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
            [HarmonyPrefix]
            private static void BeforeConsume(Player __instance, Piece.Requirement[] requirements,
                int qualityLevel, int itemQuality, int multiplier)
            {
                if (!Enabled(__instance) || requirements == null)
                {
                    return;
                }
                ChestCharge.Consume(__instance, requirements,
                    ChestCharge.Missing(__instance, requirements, qualityLevel, itemQuality, multiplier));
            }
        }
    }
}
