using System;

namespace CyriBex.Crafting
{
    /// <summary>Pure decisions for Crafting's refresh, upgrade quantity, and custom grids.</summary>
    public static class CraftingRefreshRules
    {
        /// <summary>The minimum seconds between rebuilds of the same screen.</summary>
        public const float RebuildSeconds = 0.5f;

        /// <summary>Whether the standing body can be reused from the same crafting station.</summary>
        /// <param name="standing">Whether the description list still has its expected body.</param>
        /// <param name="builtStation">The station captured when the list was built.</param>
        /// <param name="station">The open crafting station.</param>
        /// <returns><c>true</c> only while both describe the same standing body.</returns>
        public static bool ReuseBody(bool standing, object builtStation, object station) => standing && builtStation == station;

        /// <summary>Whether a resume can re-label the standing detail body instead of rewriting it.</summary>
        /// <remarks>Only fields read builds by may differ. The colour inputs alone key redraws; text the resume rewrote through the guard is covered by <paramref name="standing"/>.</remarks>
        /// <param name="standing">Whether the body was left standing outside a resume.</param>
        /// <param name="shown">The detail shown before the standing resume.</param>
        /// <param name="now">The detail now resolved.</param>
        /// <param name="shownScale">The panel scale captured with <paramref name="shown"/>.</param>
        /// <param name="scale">The panel scale now in force.</param>
        /// <returns><c>true</c> when only counts changed and every layout field agrees.</returns>
        public static bool ReuseDetailOnResume(bool standing, DetailKey shown, DetailKey now, float shownScale, float scale)
            => standing && shownScale == scale && shown.Recipe == now.Recipe && shown.Item == now.Item
               && shown.Station == now.Station && shown.Quality == now.Quality && shown.Columns == now.Columns
               && shown.Language == now.Language && shown.Trackable == now.Trackable;

        /// <summary>The batch an upgrade may work in.</summary>
        /// <remarks>Two upgrades can stand on one station at different levels, and the game counts materials per target level. One batch read off a different recipe would be both the wrong answer and, computed from every recipe, a cost across the whole label worth of materials.</remarks>
        /// <param name="shownRecipe">The recipe whose batch is being worked in.</param>
        /// <param name="shownItem">The item whose batch is being worked in.</param>
        /// <param name="recipe">The recipe the upgrade target now names.</param>
        /// <param name="item">The item the game names for it.</param>
        /// <param name="quantity">The batch.</param>
        /// <returns><paramref name="quantity"/> on the shown upgrade, otherwise 1.</returns>
        public static int RecipeQuantity(object shownRecipe, object shownItem, object recipe, object item, int quantity)
            => shownRecipe == recipe && shownItem == item ? quantity : 1;

        /// <summary>Applies the outcome of a detail refresh exactly once.</summary>
        /// <param name="work">The refresh's outcome.</param>
        /// <param name="counts">Accepts a count of <see cref="DetailWork.Counts"/>.</param>
        /// <param name="rewrite">Accepts a layout rewrite, the flag asking for a forced one only for "no open station".</param>
        /// <param name="build">Lays out a detail afresh.</param>
        /// <param name="countsReady">Marks a <see cref="DetailWork.Build"/> as also having made the counts current.</param>
        public static void ApplyDetail(DetailWork work, Func<bool> counts, Func<bool, bool> rewrite, Action build, Action countsReady)
        {
            // Build answers false here, so it goes straight to build() without calling counts or
            // rewrite, and then to countsReady(). Counts and the remaining outcomes fall back to
            // build() only when their callback returns false. The rewrite flag is true only for
            // Rewrite; Empty and State pass false.
            if (!(work switch
            {
                DetailWork.Build => false,
                DetailWork.Counts => counts(),
                _ => rewrite(work == DetailWork.Rewrite),
            }))
            {
                // Each outcome reaches build() at most once: either directly for Build or as the
                // fallback for a declined step, never both.
                build();
            }
            if (work == DetailWork.Build)
            {
                countsReady();
            }
        }

        /// <summary>Whether a rebuild is allowed now, debouncing event storms to two a second.</summary>
        public static bool RebuildDue(bool contentDiffers, float now, float rebuiltAt)
            => contentDiffers && now - rebuiltAt >= RebuildSeconds;

        /// <summary>Marks everything a list's contents are read from, in execution order.</summary>
        /// <remarks>Adding a read anywhere else in the build leaves a screen that does not visibly change stale by one frame, which is what a snapshot is for. The list builds from the same order it compares in, so the two cannot disagree. Bools carry their own distinct values rather than counting as zero.</remarks>
        public static void Context(ContentSnapshot look, int station, int level, bool free, int recipes, int availability, int known, bool allUnlocked, int language)
        {
            // The order here must match the order the build reads these values, since the snapshot
            // compares marks in sequence. Reordering two marks can let swapped values compare
            // equal.
            look.Mark(station);
            look.Mark(level);
            // Bools become 1 and 0 so a flip always changes the mark, even when the neighbouring
            // ints do not.
            look.Mark(free ? 1 : 0);
            look.Mark(recipes);
            look.Mark(availability);
            look.Mark(known);
            look.Mark(allUnlocked ? 1 : 0);
            look.Mark(language);
        }

        /// <summary>How much of the detail building a slot resolution needs.</summary>
        /// <remarks>Counts lead here because a slot full of missing result texts is the steady state, arriving only when the stations that supply them refresh, and redoing it when nothing named changed is the cost this saves.</remarks>
        /// <param name="standing">Whether the detail panel is still showing a real body.</param>
        /// <param name="shown">The key the panel is showing.</param>
        /// <param name="now">The key this refresh resolved to.</param>
        public static DetailWork Detail(bool standing, DetailKey shown, DetailKey now)
        {
            // A null recipe is checked before anything else, so nothing below reads the other
            // fields of a key with no recipe.
            if (now.Recipe == null)
            {
                return DetailWork.Empty;
            }

            // The text rows depend on the columns, the recipe's fields are read through the game's language, and a
            // tracked recipe and an untracked one spell the bill out differently. Any of them makes the standing
            // body, and the height measured from it, a picture of a list no longer drawn.
            if (!standing || now.Columns != shown.Columns || now.Language != shown.Language || now.Trackable != shown.Trackable)
            {
                return DetailWork.Build;
            }

            // The station and the quality change what the recipe calls, so the game restyles the same body's signs
            // rather than rebuilding it, and everything measured stays true.
            if (now.Recipe != shown.Recipe || now.Item != shown.Item || now.Station != shown.Station || now.Quality != shown.Quality)
            {
                return DetailWork.Rewrite;
            }

            // This is reached only when every layout and identity field agrees, so any remaining
            // difference is in the key's other fields. A fully equal key needs only counts;
            // otherwise the state is repainted on the standing body.
            return now.Equals(shown) ? DetailWork.Counts : DetailWork.State;
        }

        /// <summary>The row a grid cell sits in, never below the first.</summary>
        public static int CellRow(int index, int columns) => index / (columns < 1 ? 1 : columns);

        /// <summary>The rows a grid of this many cells reaches.</summary>
        public static int CellRows(int cells, int columns) => cells <= 0 ? 0 : CellRow(cells - 1, columns) + 1;

        /// <summary>The key a quantity step shows against, its queue total unchanged.</summary>
        public static DetailKey Stepped(DetailKey shown, int quantity)
        {
            // Only Quantity is touched, so Detail's layout and identity checks still match the
            // shown key.
            shown.Quantity = quantity;
            return shown;
        }

        /// <summary>The key the queue's footer shows against, its quantity unchanged.</summary>
        public static DetailKey Queued(DetailKey shown, int queue)
        {
            // Only Queue is touched, for the same reason as in Stepped.
            shown.Queue = queue;
            return shown;
        }

        /// <summary>Whether fresh crafting counts differ from the ones painted into the detail.</summary>
        /// <param name="need">Units the recipe's materials need for the batch.</param>
        /// <param name="bag">Units in the bag.</param>
        /// <param name="chests">Units across the reachable chests.</param>
        /// <param name="shownNeed">The need the detail was painted with.</param>
        /// <param name="shownBag">The bag count it was painted with.</param>
        /// <param name="shownChests">The chest count it was painted with.</param>
        /// <returns>Whether a <see cref="DetailWork.Counts"/> outcome has changed values to paint.</returns>
        public static bool CountsDiffer(int need, int bag, int chests, int shownNeed, int shownBag, int shownChests)
            => need != shownNeed || bag != shownBag || chests != shownChests;
    }
}
