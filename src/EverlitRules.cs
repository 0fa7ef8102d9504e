using System;
using System.Collections.Generic;
using System.Linq;

namespace CyriBex.Crafting
{
    /// <summary>What the everlit code needs to know about a placeable, and every decision it has
    /// to make about it.</summary>
    public static class EverlitRules
    {
        /// <summary>
        /// Reported in place of the stored fuel when a keeper holds none, so it always reads as
        /// having one unit.
        /// </summary>
        public const float PresentFuel = 1f;
        // PruneStart is where the first pass happens; past it the next waits for twice what a
        // pass left.
        public const int PruneStart = 64;
        public const string SnowLantern = "piece_snowlantern";

        public enum Kind { Torch, Fire, Other, HotTub, Oven, Refinery, Smelter, BlastFurnace, Kiln, Shield, FrostKiln, FrostFoundry }
        private static readonly string[] TorchWords = { "torch", "sconce" };
        private static readonly string[] FireWords = { "fire_pit", "firepit", "campfire", "hearth", "bonfire", "brazier" };
        public static bool Allows(bool enabled, bool category, bool wardOnly, bool inWard)
        {
            return enabled && category && (!wardOnly || inWard);
        }

        // Native Max Fuel can be zero or negative from odd piece data. The effective capacity
        // policy treats those as native, accepts a positive configured ceiling, and caps it at 1000.
        public static float Capacity(float configured, float native)
        {
            // A native capacity of zero or below is returned untouched whatever is configured.
            // Otherwise a NaN, infinite or non-positive setting falls back to native. For example,
            // (5000, 10) gives 1000 and (-3, 10) gives 10.
            return !(native <= 0f) && !float.IsNaN(configured) && !float.IsInfinity(configured) && configured > 0f
                ? Math.Min(1000f, configured) : native;
        }

        public static int SmelterFuelGate(bool keeps, int capacity)
        {
            // A keeper gets zero and any other station keeps its capacity.
            return keeps ? 0 : capacity;
        }

        public static float CookingFuel(bool keeps, float stored)
        {
            // !(stored > 0) is also true for NaN, so a NaN or negative store on a keeper becomes
            // PresentFuel. A positive store is passed through as it is.
            return keeps && !(stored > 0f) ? PresentFuel : stored;
        }

        public static float ShieldFuel(bool keeps, float stored, int capacity)
        {
            if (!keeps || capacity <= 0) { return stored; }
            // Capacity 10 gives 9.99. A store already above that is kept, and a capacity of zero
            // or below leaves the store alone.
            float full = capacity - 0.01f;
            return stored > full ? stored : full;
        }

        public static float ShieldHitCost(bool keeps, float native)
        {
            // Hits on a keeper's shield cost nothing.
            return keeps ? 0f : native;
        }

        /// <summary>What a keeper's hover names under its slot counts, so the player can tell a
        /// station that will not go out from one that simply is not holding anything.</summary>
        public static string HoverLine(bool keeps)
        {
            // Non-keepers get an empty string, never null.
            if (!keeps) { return ""; }
            return Core.Lang.T("crafting.needs_no_fuel", "Needs no fuel");
        }

        /// <summary>
        /// A blocked keeper still smokes unless choke is set. A blocked non-keeper never does.
        /// </summary>
        public static bool SmokeBlocked(bool blocked, bool choke, bool keeps) => blocked && (choke || !keeps);

        /// <summary>
        /// Being buried puts out even a keeper.
        /// </summary>
        public static bool FireBlocked(bool blocked, bool buried, bool choke, bool keeps)
            => blocked && (buried || choke || !keeps);

        public static bool LogDue(bool enabled, float now, ref float next)
        {
            // NaN or infinite time never fires and leaves next unchanged. With now 100 and next 0,
            // this returns true and next becomes 130.
            if (!enabled || float.IsNaN(now) || float.IsInfinity(now) || now < next) { return false; }
            next = now + 30f;
            return true;
        }

        /// <summary>
        /// Only the second after from counts. A now earlier than from is not fresh.
        /// </summary>
        public static bool Fresh(float now, float from) => now >= from && now - from < 1f;

        /// <summary>Whether the list should be thinned.</summary>
        public static bool PruneDue(int count, int pruneAt) => count >= pruneAt;

        /// <summary>Where it waits next: twice what a pass left, never below the start.</summary>
        public static int NextPrune(int alive) => Math.Max(PruneStart, alive * 2);
        public static Kind KindOf(string prefab)
        {
            // Null or empty names are Other.
            if (string.IsNullOrEmpty(prefab)) { return Kind.Other; }
            // The snow lantern is matched by exact name before any word test, since none of the
            // torch words are in it.
            if (string.Equals(prefab, SnowLantern, StringComparison.OrdinalIgnoreCase)) { return Kind.Torch; }
            if (Has(prefab, TorchWords)) { return Kind.Torch; }
            // Torch words are tested first, so a name holding both a torch word and a fire word is
            // a Torch.
            if (Has(prefab, FireWords)) { return Kind.Fire; }
            return Kind.Other;
        }

        public static bool TorchLike(string prefab) => FireplaceKind(prefab) == Kind.Torch;

        /// <summary>Anything with a Fireplace that is not named a torch counts as a fire.</summary>
        public static Kind FireplaceKind(string prefab)
        {
            Kind kind = KindOf(prefab);
            // Only Other is promoted. Torch stays Torch.
            return kind == Kind.Other ? Kind.Fire : kind;
        }

        /// <summary>
        /// The array names constants declared below it. Constants are inlined, so it holds their
        /// values whatever the declaration order.
        /// </summary>
        public static readonly string[] Scopes = { All, TorchesOnly, FiresOnly };
        public const string All = "All";
        public const string TorchesOnly = "Torches only";
        public const string FiresOnly = "Fires only";

        public static bool InScope(string scope, Kind kind)
        {
            if (string.Equals(scope, TorchesOnly, StringComparison.OrdinalIgnoreCase)) { return kind == Kind.Torch; }
            if (string.Equals(scope, FiresOnly, StringComparison.OrdinalIgnoreCase)) { return kind == Kind.Fire; }
            // All, null and unknown scopes admit every kind, Other included.
            return true;
        }

        /// <summary>Leave list: prefab names, separated by commas, semicolons or whitespace.</summary>
        public static HashSet<string> ParseLeave(string text)
        {
            HashSet<string> leave = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrEmpty(text)) { return leave; }
            // Splitting drops empty entries, and the case-insensitive set collapses duplicates
            // that differ only in case.
            foreach (string part in text.Split(new[] { ',', ';', ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                leave.Add(part.Trim());
            }
            return leave;
        }

        public static bool Keeps(bool on, string scope, string prefab, bool builtByPlayer, HashSet<string> leave)
        {
            if (!on || !builtByPlayer || string.IsNullOrEmpty(prefab)) { return false; }
            // The leave list overrides scope.
            if (leave != null && leave.Contains(prefab)) { return false; }
            // Kilns are never kept, in any scope.
            if (IsKiln(StationKind(prefab, Kind.Other))) { return false; }
            // This uses KindOf, not FireplaceKind, so a station named neither torch nor fire
            // passes only under All.
            return InScope(scope, KindOf(prefab));
        }
        public static bool IsKiln(Kind kind) => kind == Kind.Kiln || kind == Kind.FrostKiln;
        public static Kind StationKind(string prefab, Kind fallback)
        {
            // Only exact names match, ignoring case. Null becomes empty and gets the fallback.
            switch ((prefab ?? "").ToLowerInvariant())
            {
                case "piece_bathtub": return Kind.HotTub;
                case "piece_oven": return Kind.Oven;
                case "eitrrefinery": return Kind.Refinery;
                case "smelter": return Kind.Smelter;
                case "blastfurnace": return Kind.BlastFurnace;
                case "charcoal_kiln": return Kind.Kiln;
                case "piece_shieldgenerator": return Kind.Shield;
                case "piece_frostkiln": return Kind.FrostKiln;
                case "piece_frostfoundry": return Kind.FrostFoundry;
                default: return fallback;
            }
        }
        private static bool Has(string name, string[] words)
        {
            foreach (string word in words)
            {
                if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0) { return true; }
            }
            return false;
        }
    }
}
