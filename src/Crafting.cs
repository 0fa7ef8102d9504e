/*
 * Holds the rules and small caches behind a crafting panel plugin, and the plugin entry point that
 * starts its features. CraftingPanelRules turns booleans, counts and names from the caller into
 * answers: which tab to open or fall back to, whether an action may run, how many batches fit, and
 * where to scroll. ContentSnapshot, NeedsLines, LineSet, FollowGate and RecipeSurfaceState keep
 * state between passes so callers can skip rebuilding when nothing changed. ContentSnapshot
 * expects Begin, then Add, Item and Mark calls, then Differs, then Keep. NeedsLines expects Begin,
 * then TryKept or Keep for each line, then End. CraftingPlugin hands its Init to ModuleLife under
 * the "crafting" name.
 */
using System;
using System.Runtime.CompilerServices;
using BepInEx;
using CyriBex.Core;

namespace CyriBex.Crafting
{
    /// <summary>
    /// Stateless helpers, apart from the nested state classes. Each method reads only its arguments
    /// and the static tables, so it can be checked with plain values.
    /// </summary>
    public static class CraftingPanelRules
    {
        public const string HostTabId = "crafting";
        public const int HostOrder = -1000;
        public const string UpgraderWarningToken = "$inventory_upgraderwarning";

        /// <summary>
        /// Confirmation is asked when any one of the three flags is set. For example, with the
        /// setting off but the item equipped, the result is still true.
        /// </summary>
        public static bool RecycleAsks(bool confirmSetting, bool equipped, bool actionBar)
        {
            return confirmSetting || equipped || actionBar;
        }

        public enum PickerStep
        {
            Keep,
            Select,
            Rebuild
        }

        /// <summary>
        /// An open picker is left alone. A closed picker only has its selection updated when its
        /// option set is unchanged, and is rebuilt otherwise.
        /// </summary>
        public static PickerStep PickerRefresh(bool open, bool sameOptions)
        {
            if (open) return PickerStep.Keep;
            return sameOptions ? PickerStep.Select : PickerStep.Rebuild;
        }

        /// <summary>
        /// PadStep walks this array in order, so reordering it changes which tab the left and right
        /// steps reach.
        /// </summary>
        public static readonly string[] SurfaceTabs = { "Craft", "Upgrade", "Recycle", "Runes" };
        public static readonly int[] BatchAmounts = { 5, 20, 50 };

        public static Tuple<string, string, string, bool, bool, bool> ViewKey(
            string tab,
            string query,
            string category,
            bool favouritesOnly,
            bool readyOnly,
            bool grid)
        {
            // The query is trimmed and upper-cased, and null becomes empty, so " axe" and "AXE"
            // give equal keys. Tuple equality compares members by value, so equal inputs make
            // equal keys.
            return Tuple.Create(tab, (query ?? "").Trim().ToUpperInvariant(), category, favouritesOnly, readyOnly, grid);
        }

        /// <summary>
        /// Returns true to let the native craft go ahead when the request comes from a kit or the
        /// surface is hidden. Otherwise it returns false, and the craft starts only on the Craft
        /// tab with the action available.
        /// </summary>
        public static bool RouteNativeCraft(bool fromKit, bool surfaceShown, bool craftTab, bool actionAvailable, Action start)
        {
            if (fromKit || !surfaceShown) return true;
            if (craftTab && actionAvailable) start();
            return false;
        }

        /// <summary>
        /// Remembers the Craft tab's recipe, scroll offset and context when the user leaves Craft,
        /// and offers them back on the next return to Craft.
        /// </summary>
        public sealed class RecipeTabState<T>
        {
            public float? Switch(string from, string to, T selected, float offset, object context, Action native,
                Func<T, bool> restore)
            {
                // State is saved only when leaving Craft, so moves between other tabs keep the
                // saved recipe.
                if (from == "Craft" && to != "Craft")
                {
                    _recipe = selected;
                    _offset = offset;
                    _context = context;
                    _saved = true;
                }
                // The native switch runs on every call, between the save and the restore.
                native();
                // Null unless this call returns to Craft from another tab with state saved. The
                // saved flag is cleared before the restore is tried, so state is offered once even
                // if the restore fails.
                if (to != "Craft" || from == "Craft" || !_saved) return null;
                _saved = false;
                // Restores only if the context is still equal (Equals, so two nulls count as
                // equal) and the callback accepts the recipe. The caller then applies the returned
                // offset.
                return Equals(_context, context) && restore(_recipe) ? _offset : null;
            }

            private T _recipe;
            private float _offset;
            private object _context;
            private bool _saved;
        }

        public static int ResultQuality(int itemQuality)
        {
            // Values below 1 give 1; any other value gives one more than itself. For example, 0
            // gives 1, 1 gives 2, 3 gives 4.
            return itemQuality < 1 ? 1 : itemQuality + 1;
        }

        public static int StartQuantity(int stepper, bool upgrade, bool once)
        {
            // The stepper counts only for plain crafts that are not upgrades and not single-shot.
            // For example, stepper 5 with upgrade true gives 1, and stepper 0 gives 1.
            return !upgrade && !once && stepper >= 1 ? stepper : 1;
        }

        public static float ScrollOffset(float viewBottom, float viewTop, float itemBottom, float itemTop)
        {
            // Gives the shift that brings the item into view, with top values above bottom values.
            // For example, viewTop 100 and itemTop 120 give -20. A bottom overrun gives a positive
            // shift. The top check wins when the item is taller than the view.
            return itemTop > viewTop ? viewTop - itemTop : itemBottom < viewBottom ? viewBottom - itemBottom : 0f;
        }

        public static float ClampScroll(float offset, float contentHeight, float viewHeight)
        {
            // NaN or infinite offsets become 0. Other offsets are held in [0, content - view]. For
            // example, content 500, view 200 and offset 350 give 300. Content shorter than the
            // view gives 0.
            return float.IsNaN(offset) || float.IsInfinity(offset) ? 0f :
                Math.Max(0f, Math.Min(offset, Math.Max(0f, contentHeight - viewHeight)));
        }

        public static bool SameRecipeView(object shownKey, object nowKey, object shownStation, object station)
        {
            // Keys compare with Equals, so ViewKey tuples match by value. Stations compare by
            // reference.
            return Equals(shownKey, nowKey) && shownStation == station;
        }

        public static bool FollowRecipe(bool sameView, bool stationChanged, bool hasRow, bool selectionChanged)
        {
            // Needs a row and a changed selection, plus either an unchanged view or a station
            // change.
            return hasRow && selectionChanged && (sameView || stationChanged);
        }

        public static bool ShowAnswer(string answer)
        {
            // Hides null, empty and the exact text "request sent". The comparison is
            // case-sensitive.
            return !string.IsNullOrEmpty(answer) && answer != "request sent";
        }

        public static bool CenterNativeRecipe(bool surface, bool active, bool requested)
        {
            // Without the surface, any request centres. With the surface, only an active one does.
            return requested && (!surface || active);
        }

        public static bool Filter(
            string name,
            string search,
            string category,
            string wantedCategory,
            bool favourite,
            bool favouritesOnly,
            bool ready,
            bool readyOnly)
        {
            // All four tests must pass. A wanted category of "All" skips the category test, and
            // search matching is case-insensitive substring via Matches.
            return Matches(name, search) &&
                   (wantedCategory == "All" || category == wantedCategory) &&
                   (!favouritesOnly || favourite) &&
                   (!readyOnly || ready);
        }

        public static bool MatchesRecipe(
            string name,
            string rawName,
            System.Collections.Generic.IEnumerable<string> ingredients,
            string search)
        {
            // A hit on the display name, the raw name or any ingredient name is enough. Null
            // ingredients are skipped, and a blank search already matches on the first test.
            return Matches(name, search) || Matches(rawName, search) ||
                   ingredients != null && System.Linq.Enumerable.Any(ingredients, n => Matches(n, search));
        }

        public static string Category(string type)
        {
            // Case-sensitive mapping of item type strings. Null or unknown types fall to "Other".
            switch (type)
            {
                case "OneHandedWeapon":
                case "TwoHandedWeapon":
                case "TwoHandedWeaponLeft":
                case "Bow":
                    return "Weapons";
                case "Helmet":
                case "Shield":
                case "Chest":
                case "Legs":
                case "Shoulder":
                    return "Armor";
                case "Torch":
                case "Tool":
                    return "Tools";
                default:
                    return "Other";
            }
        }

        public static string Category(string type, bool harvestTool)
        {
            // The harvest-tool flag overrides the type, so a weapon-typed harvest tool lands in
            // Tools.
            return harvestTool ? "Tools" : Category(type);
        }

        public static string Group(bool ready)
        {
            // Labels come from Lang.T, with the English text as the fallback for each key.
            return ready ? Lang.T("crafting.ready", "Ready") : Lang.T("crafting.missing", "Missing");
        }

        public static bool RecipeReady(bool requirements, bool free, int quality, int maxQuality, bool upgrader)
        {
            // A quality above the maximum is allowed only for upgraders, and then requirements
            // must be met or the recipe must be free. For example, quality 4 with max 3 and no
            // upgrader is false.
            return (quality <= maxQuality || upgrader) && (requirements || free);
        }

        public static bool TabLocked(string tab, bool station, bool provider)
        {
            // && binds tighter than ||. Upgrade needs a station; Runes needs a station and a
            // provider. Other tab names are never locked here.
            return tab == "Upgrade" && !station || tab == "Runes" && (!station || !provider);
        }

        public static bool MakesGear(int maxQuality, bool equippable)
        {
            return maxQuality > 1 || equippable;
        }

        public static bool TabHidden(string tab, bool gearStation)
        {
            // Without a gear station, Upgrade, Recycle and Runes are hidden. Craft and unknown
            // names never are.
            return !gearStation && (tab == "Upgrade" || tab == "Recycle" || tab == "Runes");
        }

        public static bool CraftShown(bool atStation, bool hasCraftTab)
        {
            // Away from a station, Craft always shows. At a station, it shows only if the station
            // has a craft tab.
            return !atStation || hasCraftTab;
        }

        public static bool UpgradeShown(bool atStation, bool hasCraftTab, bool upgrader, bool gearStation)
        {
            // Upgrade needs a station, plus no craft tab, an upgrader or a gear station.
            return atStation && (!hasCraftTab || upgrader || gearStation);
        }

        public static bool OperationTabsShown(bool upgrader, bool gearStation)
        {
            return upgrader || gearStation;
        }

        /// <summary>
        /// Returns null while the tab is still visible. Otherwise it returns Upgrade if shown, else
        /// Craft. Unknown tab names count as visible. For example, at a station with a craft tab,
        /// no upgrader and no gear station, "Upgrade" is hidden and maps to "Craft".
        /// </summary>
        public static string TabWhenHidden(string tab, bool atStation, bool hasCraftTab, bool upgrader, bool gearStation)
        {
            bool craft = CraftShown(atStation, hasCraftTab);
            bool upgrade = UpgradeShown(atStation, hasCraftTab, upgrader, gearStation);
            bool operations = OperationTabsShown(upgrader, gearStation);
            bool visible = tab == "Craft" ? craft : tab == "Upgrade" ? upgrade :
                tab == "Recycle" || tab == "Runes" ? operations : true;
            return visible ? null : upgrade ? "Upgrade" : "Craft";
        }

        /// <summary>
        /// A station without a craft tab always opens on Upgrade, even with craftOnOpen set.
        /// Otherwise the remembered tab goes through EffectiveTab, with upgraders counted as gear
        /// stations.
        /// </summary>
        public static string OpeningTab(bool craftOnOpen, string remembered, bool atStation, bool hasCraftTab,
            bool upgrader, bool gearStation, bool provider)
        {
            if (atStation && !hasCraftTab) return "Upgrade";
            return craftOnOpen ? "Craft" : EffectiveTab(remembered, atStation, provider, gearStation || upgrader);
        }

        public static bool NeedsUpgraderWarning(bool existingItem, bool stationUpgrader)
        {
            return existingItem && stationUpgrader;
        }

        public static bool UpgraderCommit(bool actionEnabled, bool warningNeeded, bool warningShown)
        {
            // When a warning is needed, the commit waits until it has been shown. The first call,
            // with warningShown false, returns false.
            return actionEnabled && (!warningNeeded || warningShown);
        }

        /// <summary>
        /// Steps through SurfaceTabs by the sign of direction only, without wrapping, to the first
        /// usable tab. For example, from "Upgrade" with direction 1, an unusable Recycle and a
        /// usable Runes, the result is "Runes". An unknown current tab or a zero direction gives
        /// null.
        /// </summary>
        public static string PadStep(string current, int direction, Func<string, bool> usable)
        {
            int index = Array.IndexOf(SurfaceTabs, current);
            if (index < 0 || direction == 0) return null;
            for (int i = index + (direction < 0 ? -1 : 1);
                 i >= 0 && i < SurfaceTabs.Length;
                 i += direction < 0 ? -1 : 1)
                if (usable(SurfaceTabs[i])) return SurfaceTabs[i];
            return null;
        }

        public static bool PadInUse(bool gamepadActive, int pressed)
        {
            return gamepadActive || pressed != 0;
        }

        public static int HintChange(bool wanted, bool held, bool inBar)
        {
            // Not wanted and held or in the bar gives -1; not wanted and neither gives 0. Wanted
            // and in the bar gives 0; wanted and not in the bar gives 1.
            return !wanted ? held || inBar ? -1 : 0 : inBar ? 0 : 1;
        }

        public static int HandOverGroup(int direction, int landedOn, bool containerOpen)
        {
            // Positive direction: landing on 3 gives 0 with a container open and 1 without; any
            // other landing gives -1. Negative direction: landing on 2 gives 1, else -1. Zero
            // direction gives -1.
            if (direction > 0) return landedOn != 3 ? -1 : containerOpen ? 0 : 1;
            return direction < 0 ? landedOn == 2 ? 1 : -1 : -1;
        }

        public static bool PadHint(bool gamepad, bool craftingGroup, int usableTabs)
        {
            // Shown only when a gamepad is in use, the crafting group is active and more than one
            // tab is usable.
            return gamepad && craftingGroup && usableTabs > 1;
        }

        public static string EffectiveTab(string tab, bool station, bool provider, bool gearStation = true)
        {
            // Null, empty, locked or hidden tabs fall back to Craft. gearStation defaults to true,
            // so callers that omit it only apply locking. For example, "Runes" at a station
            // without a provider gives "Craft".
            return !string.IsNullOrEmpty(tab) && !TabLocked(tab, station, provider) && !TabHidden(tab, gearStation)
                ? tab : "Craft";
        }

        public static bool ListUsed(string tab)
        {
            // Recycle and Runes do not use the recipe list.
            return tab != "Recycle" && tab != "Runes";
        }

        public static bool PickNeedsRows(bool rowsCurrent, bool rowsShown, string tab)
        {
            // Rows must be refreshed when they are stale, not shown, or the tab has no list.
            return !rowsCurrent || !rowsShown || !ListUsed(tab);
        }

        public static bool ShowCraftHint(bool gamepad, bool craftFocused)
        {
            return gamepad && craftFocused;
        }

        public static bool ConfirmationMatches(
            object armedItem, object item, object armedStation, object station)
        {
            // Both armed values must be non-null and reference-equal to the current ones, so an
            // unarmed confirmation never matches, even against nulls.
            return armedItem != null && armedStation != null &&
                   armedItem == item && armedStation == station;
        }

        // Confirmation arms target, station and exact action.
        public static bool ConfirmationMatches(
            object armedItem, object item, object armedStation, object station,
            string armedAction, string action, string armedData, string data)
        {
            // Action and data use string ==, which compares by value and treats two nulls as
            // equal, unlike item and station.
            return ConfirmationMatches(armedItem, item, armedStation, station) &&
                   armedAction == action && armedData == data;
        }

        public static bool Matches(string name, string search)
        {
            // A blank search matches everything. Only the search is trimmed, not the name, and a
            // null name acts as empty, so it matches nothing but a blank search.
            return string.IsNullOrWhiteSpace(search) ||
                   (name ?? "").IndexOf(search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static int Quantity(int requested, int available, int cost)
        {
            // The request is clamped to at least 0 and to the number of full batches stock covers.
            // For example, requested 20, available 45 and cost 10 give min(20, 4) = 4. A zero or
            // negative cost, or negative stock, gives 0.
            return cost <= 0 || available < 0 ? 0 : Math.Min(Math.Max(0, requested), available / cost);
        }

        public static bool CanBatch(int requested, int available, int cost)
        {
            // For example, requested 5 at cost 10 passes with 50 available and fails with 49.
            return requested > 0 && cost > 0 && available >= 0 && available >= requested * cost;
        }

        public static bool Charged(bool atStation, bool stationUpgrades, bool upgraderResource)
        {
            // At a station, true when the station-upgrade flag equals the upgrader-resource flag.
            // Away from a station, true only without the upgrader resource.
            return atStation ? stationUpgrades == upgraderResource : !upgraderResource;
        }

        public static bool CanBatchAll(int requested, int[] available, int[] costs)
        {
            // Casts the arrays and delegates; null arrays stay null and are rejected by the list
            // overload.
            return CanBatchAll(requested, (System.Collections.Generic.IList<int>)available,
                (System.Collections.Generic.IList<int>)costs);
        }

        public static bool CanBatchAll(int requested, System.Collections.Generic.IList<int> available,
            System.Collections.Generic.IList<int> costs)
        {
            // Null lists or lists of different lengths fail before any pair is checked.
            if (requested <= 0 || available == null || costs == null || available.Count != costs.Count)
                return false;
            for (int i = 0; i < costs.Count; i++)
                if (!CanBatch(requested, available[i], costs[i])) return false;
            // Every pair has passed CanBatch by here, and empty lists still return false.
            return costs.Count > 0;
        }

        public static int TotalAvailable(int inventory, int chests)
        {
            // Negative counts are treated as zero. For example, -3 and 7 give 7.
            int mine = Math.Max(0, inventory);
            int stored = Math.Max(0, chests);
            return mine + stored;
        }

        public static bool ChestInRange(float distance, float range)
        {
            // The range bound is inclusive, and negative distances or ranges are rejected.
            return range >= 0f && distance >= 0f && distance <= range;
        }

        public static string RequirementText(int needed, int available)
        {
            // Negatives show as 0. For example, (5, -1) gives "5/0".
            return Math.Max(0, needed) + "/" + Math.Max(0, available);
        }

        public static long AmountKey(int needed, int available)
        {
            // Packs needed into the high 32 bits and available into the low 32. Clamping both to 0
            // or more keeps the halves apart. For example, (3, 7) gives 3 << 32 | 7 = 12884901895.
            return ((long)Math.Max(0, needed) << 32) | (uint)Math.Max(0, available);
        }

        public static int TabState(bool craftShown, bool craftFree, bool upgradeShown, bool upgradeFree,
            bool repairShown, bool repairFree, bool runesOpen, bool recycleOpen)
        {
            // Each flag owns one bit, 1 through 128, so each combination gives its own value. For
            // example, Craft and Upgrade shown give 1 | 4 = 5.
            return (craftShown ? 1 : 0) | (craftFree ? 2 : 0) |
                   (upgradeShown ? 4 : 0) | (upgradeFree ? 8 : 0) |
                   (repairShown ? 16 : 0) | (repairFree ? 32 : 0) |
                   (runesOpen ? 64 : 0) | (recycleOpen ? 128 : 0);
        }

        public static bool RequirementOk(int needed, int available)
        {
            // A negative need counts as 0, so even empty stock satisfies it.
            return available >= Math.Max(0, needed);
        }

        /// <summary>
        /// Holds one scroll offset until the view can take it. Request stores it, and Take clamps
        /// and releases it once.
        /// </summary>
        public sealed class ScrollRestoreState
        {
            public bool Pending { get; private set; }
            public float Offset { get; private set; }

            public void Request(float offset)
            {
                // Only the lower bound is applied here; the upper clamp waits for Take, which
                // knows the content height.
                Offset = float.IsNaN(offset) || float.IsInfinity(offset) ? 0f : Math.Max(0f, offset);
                Pending = true;
            }

            public bool Take(bool active, float contentHeight, float viewHeight, out float offset)
            {
                // The out value holds the stored, unclamped offset even when the call returns
                // false.
                offset = Offset;
                // An inactive view or zero height leaves the request pending, so a later Take can
                // retry.
                if (!Pending || !active || viewHeight <= 0f) return false;
                offset = ClampScroll(Offset, contentHeight, viewHeight);
                Pending = false;
                return true;
            }
        }

        public static bool CanSocket(bool station, bool provider, int slot, int sockets, bool filled)
        {
            // The slot must lie in [0, sockets) and be empty. CanUnsocket mirrors this but needs
            // the slot filled.
            return station && provider && slot >= 0 && slot < sockets && !filled;
        }

        public static bool CanUnsocket(bool station, bool provider, int slot, int sockets, bool filled)
        {
            return station && provider && slot >= 0 && slot < sockets && filled;
        }

        public static bool CanInscribe(bool station, bool provider, bool eligible)
        {
            return station && provider && eligible;
        }

        public static bool EligibleItem(string itemType, int maxStack, bool useDurability = false,
            float durabilityDrain = 0f, HarvestToolKind harvestTool = HarvestToolKind.None)
        {
            // Eligibility is decided by GearEligibilityRules.CanRollRarity. The defaults let
            // callers pass only type and stack size.
            return GearEligibilityRules.CanRollRarity(itemType, maxStack, useDurability, durabilityDrain, harvestTool);
        }

        public static bool EtchEligibleItem(string itemType, int maxStack)
        {
            // Shoulder items with a max stack of 1 pass even when the rarity rules reject them.
            return EligibleItem(itemType, maxStack) || itemType == "Shoulder" && maxStack == 1;
        }

        public static string RecipeLabel(string name, int amount)
        {
            string item = string.IsNullOrEmpty(name) ? "?" : name;
            // A missing name shows as "?". For example, ("Arrow", 20) gives "Arrow x20", and
            // amounts of 1 or less add nothing.
            return amount <= 1 ? item : item + " x" + amount;
        }

        public static string PickerLabel(string name, int quality)
        {
            string item = string.IsNullOrEmpty(name) ? "?" : name;
            // For example, ("Sword", 3) gives "Sword ★3", and quality 1 or less adds nothing.
            return quality <= 1 ? item : item + " ★" + quality;
        }

        public static bool CanEtch(bool station, bool provider, bool eligibleGear, bool hasRune, bool hasDust)
        {
            // Every flag must hold; CanCarve and CanFuse apply the same all-of rule to their own
            // flags.
            return station && provider && eligibleGear && hasRune && hasDust;
        }

        public static bool CanCarve(bool station, bool provider, bool hasMaterials)
        {
            return station && provider && hasMaterials;
        }

        public static bool CanFuse(bool station, bool provider, bool has3Runes, bool hasDust,
            bool tierBelowMax)
        {
            return station && provider && has3Runes && hasDust && tierBelowMax;
        }

        public static bool CanEtchTier(string stationName, int stationLevel, int tier)
        {
            // Only tiers 1 to 4 are valid. Station names are matched by lower-case substring.
            if (tier < 1 || tier > 4 || string.IsNullOrEmpty(stationName)) return false;
            string name = stationName.ToLowerInvariant();
            // Any name containing "forge" allows every valid tier and is checked first.
            if (name.Contains("forge")) return true;
            if (!name.Contains("workbench") && !name.Contains("craftingstation")) return false;
            // Workbench names need level 1 for tiers 1 and 2 and level 3 for tier 3; tier 4 is
            // never allowed there.
            return tier == 1 || tier == 2 ? stationLevel >= 1 : tier == 3 && stationLevel >= 3;
        }

        /// <summary>
        /// A forge gives 4; unknown names and null give 0. Workbench names give 3 at level 3 and
        /// up, 2 at exactly level 2, and 1 otherwise, even at level 0.
        /// </summary>
        public static int GetCarvedTier(string stationName, int stationLevel)
        {
            if (string.IsNullOrEmpty(stationName)) return 0;
            string name = stationName.ToLowerInvariant();
            if (name.Contains("forge")) return 4;
            if (!name.Contains("workbench") && !name.Contains("craftingstation")) return 0;
            return stationLevel >= 3 ? 3 : stationLevel == 2 ? 2 : 1;
        }

        // Re-etching returns half of the totals already charged for the existing socket.  Using whole-number division prevents an odd amount from
        // returning a half-dust ingredient and salvages none when only one was charged for one rune!
        public static int EtchRefund(int previousDust)
        {
            // Math.Max stops a negative input from refunding a negative amount. For example, -3 /
            // 2 = -1 becomes 0.
            return Math.Max(0, previousDust / 2);
        }

        /// <summary>
        /// The prefab prefix is tried first. If it matches but the rest is malformed, the item name
        /// is not tried. Both prefixes are 8 characters long, and matching is ordinal. For example,
        /// "MW_Rune_Fire_III" gives type "Fire" and tier 3. On failure the outputs stay null and 0.
        /// </summary>
        public static bool TryParseRuneName(string prefabName, string itemName, out string type, out int tier)
        {
            type = null;
            tier = 0;
            string[] words = null;
            if (!string.IsNullOrEmpty(prefabName) && prefabName.StartsWith("MW_Rune_", StringComparison.Ordinal))
                words = prefabName.Substring(8).Split(new[] { '_' });
            else if (!string.IsNullOrEmpty(itemName) && itemName.StartsWith("Rune of ", StringComparison.Ordinal))
                words = itemName.Substring(8).Split(new[] { ' ' });
            // The remainder must split into exactly two parts, with a non-empty type and a numeral
            // RomanValue accepts.
            if (words == null || words.Length != 2 || words[0].Length == 0) return false;
            int value = RomanValue(words[1]);
            if (value < 1) return false;
            type = words[0];
            tier = value;
            return true;
        }

        public static int RomanValue(string roman)
        {
            switch (roman)
            {
                case "I": return 1;
                case "II": return 2;
                case "III": return 3;
                case "IV": return 4;
                default: return 0;
            }
        }

        /// <summary>
        /// Caches the set of newline-separated lines for the last raw string and parses again only
        /// when the text changes. Parses counts the rebuilds. Lines are not trimmed, so empty lines
        /// and carriage returns stay as entries. The returned set is the cached instance.
        /// </summary>
        public sealed class LineSet
        {
            private string _raw;
            private System.Collections.Generic.HashSet<string> _set;
            public int Parses { get; private set; }
            public System.Collections.Generic.HashSet<string> Get(string raw)
            {
                // A repeat null also hits the cache, since string.Equals treats two nulls as equal
                // once a set exists.
                if (_set != null && string.Equals(raw, _raw, StringComparison.Ordinal)) return _set;
                _raw = raw;
                _set = raw == null
                    ? new System.Collections.Generic.HashSet<string>(StringComparer.Ordinal)
                    : new System.Collections.Generic.HashSet<string>(raw.Split('\n'), StringComparer.Ordinal);
                Parses++;
                return _set;
            }
        }

        // Called once per pass; true only for the first pass of a recipe.
        public sealed class FollowGate
        {
            private object _last;
            public bool ShouldFollow(object key)
            {
                // A null key clears the memory, so the next non-null key follows even if it equals
                // the one before.
                if (key == null) { _last = null; return false; }
                // key.Equals is used, so tuples and other value keys match by content.
                if (key.Equals(_last)) return false;
                _last = key;
                return true;
            }

            public void Reset()
            {
                _last = null;
            }
        }
    }

    /// <summary>
    /// Records one pass of counted content and compares it with the last kept pass. Totals are
    /// summed into sorted groups separated by item and mark entries, and Keep swaps the buffers for
    /// the next pass.
    /// </summary>
    public sealed class ContentSnapshot
    {
        private struct Entry
        {
            public byte Kind;
            public string Name;
            public object Item;
            public long Amount;
            public int Quality;
            public int WorldLevel;
        }

        /// <summary>
        /// The two buffers are swapped rather than copied. They start at 64 entries and double when
        /// full.
        /// </summary>
        private Entry[] _shown = new Entry[64];
        private Entry[] _now = new Entry[64];
        private const byte Total = 0;
        private const byte Single = 1;
        private const byte Marked = 2;
        /// <summary>
        /// _shownCount starts at -1, so the first Differs is true even for an empty pass. _group is
        /// where the current sorted group starts.
        /// </summary>
        private int _nowCount, _shownCount = -1, _group;

        public void Begin() { _nowCount = 0; _group = 0; }

        public void Add(string name, int stack, int quality, int worldLevel)
        {
            name = name ?? "";
            // The binary search covers only the current group, so the same name in two groups
            // stays as two entries.
            int lo = _group, hi = _nowCount;
            while (lo < hi)
            {
                int mid = (lo + hi) / 2;
                int order = Order(ref _now[mid], name, quality, worldLevel);
                // An equal name, quality and world level adds the stack into the existing long
                // Amount instead of adding a row.
                if (order == 0) { _now[mid].Amount += stack; return; }
                if (order < 0) lo = mid + 1; else hi = mid;
            }
            // The buffer grows before the shift; Array.Copy handles the overlapping move to make
            // room at lo.
            if (_nowCount == _now.Length) Array.Resize(ref _now, _now.Length * 2);
            Array.Copy(_now, lo, _now, lo + 1, _nowCount - lo);
            _now[lo] = new Entry { Kind = Total, Name = name, Amount = stack, Quality = quality,
                WorldLevel = worldLevel };
            _nowCount++;
        }

        private static int Order(ref Entry total, string name, int quality, int worldLevel)
        {
            // Orders by ordinal name, then quality, then world level. The reference check skips
            // the string compare for the same instance.
            int byName = ReferenceEquals(total.Name, name) ? 0 : string.CompareOrdinal(total.Name, name);
            if (byName != 0) return byName;
            if (total.Quality != quality) return total.Quality < quality ? -1 : 1;
            if (total.WorldLevel != worldLevel) return total.WorldLevel < worldLevel ? -1 : 1;
            return 0;
        }

        public void Item(object item)
        {
            // A single entry holds an item reference, and the next group starts after it.
            Next() = new Entry { Kind = Single, Item = item };
            _group = _nowCount;
        }

        // A mark between groups keeps one chest's slot count from equalling another's total count.
        public void Mark(int value)
        {
            Next() = new Entry { Kind = Marked, Amount = value };
            _group = _nowCount;
        }

        private ref Entry Next()
        {
            // Grows before handing out the slot; the ref lets callers write the entry in place.
            if (_nowCount == _now.Length) Array.Resize(ref _now, _now.Length * 2);
            return ref _now[_nowCount++];
        }

        public bool Differs
        {
            get
            {
                // A different entry count differs at once. Otherwise every field is compared:
                // names by value and items by reference.
                if (_nowCount != _shownCount) return true;
                for (int i = 0; i < _nowCount; i++)
                {
                    Entry a = _now[i], b = _shown[i];
                    if (a.Kind != b.Kind || a.Amount != b.Amount || a.Quality != b.Quality ||
                        a.WorldLevel != b.WorldLevel || !ReferenceEquals(a.Item, b.Item) ||
                        !string.Equals(a.Name, b.Name)) return true;
                }
                return false;
            }
        }

        public void Keep()
        {
            // The old shown buffer is cleared over the range it used, which drops its references,
            // then reused as the next current buffer.
            var shown = _shown; int count = Math.Max(_shownCount, 0);
            _shown = _now; _shownCount = _nowCount;
            Array.Clear(shown, 0, Math.Min(count, shown.Length));
            // Counters reset here, so a new pass can start without calling Begin.
            _now = shown; _nowCount = 0; _group = 0;
        }

        public void Forget()
        {
            // _shownCount goes back to -1, so the next Differs reports a change.
            Array.Clear(_shown, 0, _shown.Length); Array.Clear(_now, 0, _now.Length);
            _shownCount = -1; _nowCount = 0; _group = 0;
        }
    }

    /// <summary>
    /// Object fields compare by reference and the rest by value.
    /// </summary>
    public struct DetailKey : IEquatable<DetailKey>
    {
        public object Recipe, Item, Station;
        public bool Busy, Favourite, Trackable, Tracked;
        public int Quality, Quantity, Columns, Queue, Language;
        public bool Equals(DetailKey other)
        {
            return Recipe == other.Recipe && Item == other.Item && Station == other.Station &&
                   Quality == other.Quality && Quantity == other.Quantity && Columns == other.Columns &&
                   Queue == other.Queue && Language == other.Language && Busy == other.Busy &&
                   Favourite == other.Favourite && Trackable == other.Trackable && Tracked == other.Tracked;
        }

        public override bool Equals(object other)
        {
            return other is DetailKey && Equals((DetailKey)other);
        }

        public override int GetHashCode()
        {
            // Only four ints feed the hash, so keys that differ only in references or flags
            // collide but still compare unequal. * binds before ^. For example, quality 2,
            // quantity 1, columns 1 and queue 0 give 794 ^ 31 ^ 7 = 770.
            return Quality * 397 ^ Quantity * 31 ^ Columns * 7 ^ Queue;
        }
    }

    public struct NeedsKey : IEquatable<NeedsKey>
    {
        public readonly object Recipe, Item;
        public readonly int Quality;
        public NeedsKey(object recipe, object item, int quality) { Recipe = recipe; Item = item; Quality = quality; }
        public bool Equals(NeedsKey other)
        {
            return Recipe == other.Recipe && Item == other.Item && Quality == other.Quality;
        }
        public override bool Equals(object other)
        {
            return other is NeedsKey && Equals((NeedsKey)other);
        }
        public override int GetHashCode()
        {
            // RuntimeHelpers.GetHashCode hashes by identity, which matches the reference == used
            // in Equals even for types that override their own hashing.
            return (Recipe == null ? 0 : RuntimeHelpers.GetHashCode(Recipe)) * 397 ^
                   (Item == null ? 0 : RuntimeHelpers.GetHashCode(Item)) ^ Quality;
        }
    }

    /// <summary>
    /// Caches one requirement text per key. A text is rewritten only when its lacking counts
    /// change, and lines not touched in a pass are removed at End.
    /// </summary>
    public sealed class NeedsLines
    {
        private sealed class Line
        {
            /// <summary>
            /// Count -1 marks a line never written, so TryKept misses on it. Lacking starts with
            /// room for 4 and only grows.
            /// </summary>
            public int[] Lacking = new int[4];
            public int Count = -1, Stamp, Pass;
            public string Text = "";
            public object Extra;
        }

        private readonly System.Collections.Generic.Dictionary<NeedsKey, Line> _lines =
            new System.Collections.Generic.Dictionary<NeedsKey, Line>();
        private readonly System.Collections.Generic.List<NeedsKey> _gone =
            new System.Collections.Generic.List<NeedsKey>();
        private int _pass;
        /// <summary>
        /// Counts write() calls, so callers can see how often texts were rebuilt.
        /// </summary>
        public int Written { get; private set; }

        public int Kept
        {
            get { return _lines.Count; }
        }

        public void Begin()
        {
            // Touched lines record this pass number, which End then checks.
            _pass++;
        }

        public bool TryKept(NeedsKey key, int stamp, out string text)
        {
            object extra;
            return TryKept(key, stamp, out text, out extra);
        }

        public bool TryKept(NeedsKey key, int stamp, out string text, out object extra)
        {
            Line line;
            // A hit needs a written line with the same stamp. It marks the line as used this pass,
            // so End keeps it.
            if (_lines.TryGetValue(key, out line) && line.Count >= 0 && line.Stamp == stamp)
            {
                line.Pass = _pass;
                text = line.Text;
                extra = line.Extra;
                return true;
            }
            text = null;
            extra = null;
            return false;
        }

        public string Keep(NeedsKey key, int stamp, System.Collections.Generic.IList<int> lacking,
            Func<string> write)
        {
            object extra;
            return Keep(key, stamp, lacking, write, null, out extra);
        }

        public string Keep(NeedsKey key, int stamp, System.Collections.Generic.IList<int> lacking,
            Func<string> write, Func<object> writeExtra, out object extra)
        {
            Line line;
            if (!_lines.TryGetValue(key, out line)) _lines[key] = line = new Line();
            // Only the first Count entries are compared, since the array may be longer than the
            // live data.
            bool same = line.Count == lacking.Count;
            for (int i = 0; same && i < lacking.Count; i++) same = line.Lacking[i] == lacking[i];
            // Equal counts reuse the old text even under a new stamp; only the stamp is updated
            // below.
            if (!same)
            {
                if (line.Lacking.Length < lacking.Count) line.Lacking = new int[lacking.Count];
                for (int i = 0; i < lacking.Count; i++) line.Lacking[i] = lacking[i];
                line.Count = lacking.Count;
                // A null text is stored as empty, so later hits never return null.
                line.Text = write() ?? "";
                line.Extra = writeExtra == null ? null : writeExtra();
                Written++;
            }
            line.Stamp = stamp;
            line.Pass = _pass;
            extra = line.Extra;
            return line.Text;
        }

        public void End()
        {
            // Keys go to a separate list first, because a dictionary cannot drop entries while it
            // is being enumerated.
            foreach (var entry in _lines) if (entry.Value.Pass != _pass) _gone.Add(entry.Key);
            for (int i = 0; i < _gone.Count; i++) _lines.Remove(_gone[i]);
            _gone.Clear();
        }

        public void Clear()
        {
            // Written and the pass counter are kept.
            _lines.Clear();
        }
    }

    /// <summary>
    /// Ready means a body has been built and is not suspended. Rendered is cleared by every state
    /// change, forcing the next full pass.
    /// </summary>
    public sealed class RecipeSurfaceState
    {
        public int Selected { get; set; } = -1;

        public bool Ready { get; private set; }
        public bool Rendered { get; private set; }
        private bool _bodyBuilt;

        public void Suspend() { Ready = false; Invalidate(); }
        /// <summary>
        /// Resume restores readiness only if a body was built and not retired since.
        /// </summary>
        public void Resume() { Ready = _bodyBuilt; Invalidate(); }
        public void Retire() { _bodyBuilt = false; Suspend(); }

        public void BodyBuilt()
        {
            _bodyBuilt = true;
            Ready = true;
            Invalidate();
        }

        public void Invalidate() { Rendered = false; }

        public bool NeedsFullPass(bool force, int selected)
        {
            // Never while not ready. Otherwise a full pass runs when forced, after any
            // invalidation, or when the selection moved. Keep records that it ran.
            return Ready && (force || !Rendered || Selected != selected);
        }

        public void Keep(int selected)
        {
            Rendered = true;
            Selected = selected;
        }
    }

    /// <summary>
    /// The core plugin is a hard dependency and the inventory plugin a soft one, so BepInEx loads
    /// this plugin after them when they are present.
    /// </summary>
    [BepInPlugin(Guid, DisplayName, "1.0.1")]
    [BepInDependency("miteren.cyribex.core")]
    [BepInDependency("miteren.cyribex.inventory", global::BepInEx.BepInDependency.DependencyFlags.SoftDependency)]
    public class CraftingPlugin : BaseUnityPlugin
    {
        public const string Guid = "miteren.cyribex.crafting";
        public const string DisplayName = "Cyribex: Crafting";

        private void Awake()
        {
            // Init is handed to ModuleLife.Start rather than run here; OnDisable and OnDestroy
            // report to the same module name.
            ModuleLife.Start("crafting", Init);
        }

        private void OnDisable()
        {
            ModuleLife.Leaving("crafting");
        }

        private void OnDestroy()
        {
            ModuleLife.End("crafting");
        }

        private void Init()
        {
            // One settings page is made first and passed to each feature that has settings.
            var page = Settings.Page(Config, "crafting", "Crafting");
            HiddenNativeControls.Init();
            Flooring.Init(page);
            Everlit.Init(page);
            SmelterFill.Init();
            NightTorches.Init(page);
            BuildCamera.Init(page);
            HammerSort.Init(page);
            AutoDoors.Init(page);
            StationReach.Init(page);
            Recycle.Init(page);
            CraftTiming.Init(page);
            ForgeQuality.Init(page);
            KitchenRates.Init(page);
            Automation.Init(page);
            TameFeeding.Init(page);
            CraftingPanel.Init(page);
            RecipePins.Init();
            CraftingCommand.Init();
            // The && means the retired chest-range value is read only when the inventory plugin is
            // installed, and passed on only when it is a float.
            if (SharedChestRange.InventoryInstalled &&
                SharedChestRange.TakeRetired(Config, "automation_chest_range") is float retired)
                SharedChestRange.Offer(retired);
            // The chest-range key is read above, before this list of retired keys goes to
            // DropRetired.
            Settings.DropRetired(Config, new[]
            {
                "wood_swap_key", "automation_cooking", "automation_feed", "automation_feed_range",
                "everlit_player_switch", "everlit_torches", "everlit_fires", "everlit_hot_tubs",
                "everlit_ovens", "everlit_refineries", "everlit_frost_foundries",
                "floor_fires", "floor_smelters", "floor_decay", "auto_repair", "stability_label",
                "wood_swap"
            });
            MwLog.Debug("crafting ready");
        }
    }
}
