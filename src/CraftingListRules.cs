/*
 * Lays out recipe rows for a virtualized list and decides which earlier picks survive when the
 * list changes. RecipeViewportRules splits keyed rows into a ready section and then a not-ready
 * section, each under a header, as single rows or grid rows of up to four. It then answers which
 * lines fall inside a scroll window and where arrow navigation lands. OperationSelectionRules
 * keeps or replaces a picked object or key against new candidates. OperationVersions,
 * RecipeListState and RowPool let callers skip rebuilding when versions or row keys are unchanged,
 * and reuse row instances across rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using CyriBex.Core;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace CyriBex.Crafting
{
    public sealed class RecipeViewportRules
    {
        /// <summary>
        /// One band of the layout. Top is the running height at the moment the band was added.
        /// Items holds indexes into the keys passed to Set, and is empty for headers.
        /// </summary>
        public sealed class Line
        {
            public float Top;
            public float Height;
            public bool Header;
            public bool Ready;
            public int Count;
            public readonly List<int> Items = new List<int>();
        }

        public readonly List<Line> Lines = new List<Line>();
        public float Height { get; private set; }

        /// <summary>
        /// Rebuilds from scratch with the ready section first. Both headers are added even when
        /// their section is empty, with Count left at 0. Headers are 24 high for ready and 34
        /// otherwise. Grid rows are 50 high. List rows use measure(i), floored at 32, plus 2.
        /// Example: six ready keys in grid mode give a header at 0, rows at 24 and 74, and the
        /// second header at 124.
        /// </summary>
        public void Set(IList<RecipeRowKey> keys, bool grid, Func<int, float> measure)
        {
            Lines.Clear();
            Height = 0f;
            foreach (bool ready in new bool[] { true, false })
            {
                var header = new Line { Header = true, Ready = ready, Height = ready ? 24 : 34 };
                Add(header);
                Line row = null;
                for (int i = 0; i < keys.Count; i++)
                {
                    if (keys[i].Ready != ready) continue;
                    header.Count++;
                    // A new row starts in list mode, at the first key of a section (row is reset
                    // per section), or when the grid row already holds four.
                    if (!grid || row == null || row.Items.Count == 4)
                    {
                        row = new Line { Height = grid ? 50f : Math.Max(32f, measure(i)) + 2f };
                        Add(row);
                    }
                    row.Items.Add(i);
                }
            }
        }

        /// <summary>
        /// Top is assigned before Height grows, so lines are contiguous and sorted by Top, which
        /// the binary search in First relies on.
        /// </summary>
        void Add(Line line) { line.Top = Height; Height += line.Height; Lines.Add(line); }

        public int First(float offset)
        {
            int low = 0, high = Lines.Count;
            while (low < high)
            {
                int middle = (low + high) / 2;
                if (Lines[middle].Top + Lines[middle].Height <= offset) low = middle + 1; else high = middle;
            }
            return Math.Max(0, low - 1);
        }

        /// <summary>
        /// Returns an exclusive end index. It walks from First while a line starts above the
        /// window's bottom, then adds one more line, capped at Count.
        /// </summary>
        public int End(float offset, float viewport)
        {
            int end = First(offset);
            while (end < Lines.Count && Lines[end].Top < offset + viewport) end++;
            return Math.Min(Lines.Count, end + 1);
        }

        /// <summary>
        /// Returns a key index or -1. Horizontal movement wins over vertical and never wraps to
        /// another row. Vertical movement skips item-less header lines and clamps the column to the
        /// target row's last item.
        /// </summary>
        public int Navigate(int index, int horizontal, int vertical)
        {
            int line = Lines.FindIndex(value => value.Items.Contains(index));
            if (line < 0) return -1;
            int column = Lines[line].Items.IndexOf(index);
            if (horizontal != 0)
            {
                int next = column + horizontal;
                return next < 0 || next >= Lines[line].Items.Count ? -1 : Lines[line].Items[next];
            }
            if (vertical == 0) return -1;
            for (int next = line + vertical; next >= 0 && next < Lines.Count; next += vertical)
                if (Lines[next].Items.Count > 0) return Lines[next].Items[Math.Min(column, Lines[next].Items.Count - 1)];
            return -1;
        }

        /// <summary>
        /// Keeps the offset between 0 and Height minus viewport. When content is shorter than the
        /// viewport, the result is 0.
        /// </summary>
        public float Clamp(float offset, float viewport) { return Math.Max(0f, Math.Min(offset, Math.Max(0f, Height - viewport))); }
    }

    public static class OperationSelectionRules
    {
        /// <summary>
        /// Matches by reference, not by Equals, so an equal but distinct object is not found.
        /// </summary>
        public static int IndexOf<T>(IList<T> list, T item) where T : class
        {
            if (list == null || item == null) return -1;
            for (int i = 0; i < list.Count; i++)
                if (ReferenceEquals(list[i], item)) return i;
            return -1;
        }

        /// <summary>
        /// The pick survives only if the same instance is in both the candidates and the bag.
        /// </summary>
        public static T Keep<T>(T picked, IList<T> candidates, IList<T> bag) where T : class
        {
            return IndexOf(candidates, picked) < 0 || IndexOf(bag, picked) < 0 ? null : picked;
        }

        /// <summary>
        /// Falls back to the first candidate, but only when that candidate is also in the bag.
        /// </summary>
        public static T Open<T>(T picked, IList<T> candidates, IList<T> bag) where T : class
        {
            var kept = Keep(picked, candidates, bag);
            if (kept != null) return kept;
            return candidates == null || candidates.Count <= 0 || IndexOf(bag, candidates[0]) < 0 ? null : candidates[0];
        }

        public static string KeepKey(string picked, IList<string> candidates)
        {
            return picked != null && candidates != null && candidates.Contains(picked) ? picked : null;
        }

        public static string OpenKey(string picked, IList<string> candidates)
        {
            var kept = KeepKey(picked, candidates);
            return kept != null ? kept : candidates != null && candidates.Count > 0 ? candidates[0] : null;
        }

        /// <summary>
        /// An explicit pick stays explicit only when nothing was just opened and the same instance
        /// is still selected; the == on object compares references.
        /// </summary>
        public static bool KeepsExplicit(bool wasExplicit, bool opened, object before, object after)
        {
            return wasExplicit && !opened && before != null && before == after;
        }

        /// <summary>
        /// Strings compare by content, ordinally. If shown is a string and picked is not,
        /// pickedText is null and the result is false. Other objects compare by reference.
        /// </summary>
        public static bool Shows(object shown, object picked)
        {
            if (shown == null || picked == null) return false;
            string shownText = shown as string, pickedText = picked as string;
            return shownText != null ? shownText.Equals(pickedText, StringComparison.Ordinal) : ReferenceEquals(shown, picked);
        }

        public static T Target<T>(object shown, T picked, IList<T> bag) where T : class
        {
            return Shows(shown, picked) && IndexOf(bag, picked) >= 0 ? picked : null;
        }
    }

    /// <summary>
    /// Remembers one content version per tab and a single bindings version. Equals is
    /// object.Equals, so boxed numbers compare by value.
    /// </summary>
    public sealed class OperationVersions
    {
        readonly Dictionary<string, object> _content = new Dictionary<string, object>();
        object _bindings;

        /// <summary>
        /// True for a tab never recorded or with a different version. The caller records the new
        /// version with KeepContent after rebuilding.
        /// </summary>
        public bool NeedsContent(string tab, object version)
        {
            object known;
            return !_content.TryGetValue(tab, out known) || !Equals(known, version);
        }

        public void KeepContent(string tab, object version) { _content[tab] = version; }

        /// <summary>
        /// The version is stored only after bind returns, so a bind that throws is retried on the
        /// next call.
        /// </summary>
        public bool Bind(object version, Action bind)
        {
            if (Equals(_bindings, version)) return false;
            bind();
            _bindings = version;
            return true;
        }
    }

    /// <summary>
    /// Equals compares Recipe, Item and Chips by reference and Label and Needs by text. The hash
    /// uses only Label, Ready and Favourite, which equal keys always share.
    /// </summary>
    public struct RecipeRowKey : IEquatable<RecipeRowKey>
    {
        public readonly object Recipe, Item;
        public readonly bool Ready, Favourite;
        public readonly string Label, Needs;
        public readonly object Chips;

        public RecipeRowKey(object recipe, object item, bool ready, bool favourite, string label, string needs, object chips = null)
        {
            // Null label or needs become empty, so null and empty compare equal.
            Recipe = recipe; Item = item; Ready = ready; Favourite = favourite; Label = label ?? ""; Needs = needs ?? ""; Chips = chips;
        }

        /// <summary>
        /// Only an array in Chips is counted; any other object counts as 0.
        /// </summary>
        public int ChipCount { get { var collection = Chips as Array; return collection != null ? collection.Length : 0; } }
        public bool Equals(RecipeRowKey other) { return Recipe == other.Recipe && Item == other.Item && Ready == other.Ready && Favourite == other.Favourite && Label == other.Label && Needs == other.Needs && Chips == other.Chips; }
        public override bool Equals(object value) { return value is RecipeRowKey && Equals((RecipeRowKey)value); }
        public override int GetHashCode() { return (Label ?? "").GetHashCode() ^ (Ready ? 1 : 0) ^ (Favourite ? 2 : 0); }
    }

    public sealed class RecipeListState
    {
        object _view;
        RecipeRowKey[] _rows;
        public int Count { get { return _rows != null ? _rows.Length : 0; } }

        /// <summary>
        /// Returns true on the first call, after Reset, or when the view or any row key differs. In
        /// that case it stores a copy of the rows so later caller changes don't affect the
        /// comparison.
        /// </summary>
        public bool Changed(object view, IList<RecipeRowKey> rows)
        {
            bool same = _rows != null && Equals(_view, view) && _rows.Length == rows.Count;
            for (int i = 0; same && i < rows.Count; i++) same = _rows[i].Equals(rows[i]);
            if (same) return false;
            _view = view;
            _rows = new RecipeRowKey[rows.Count];
            rows.CopyTo(_rows, 0);
            return true;
        }

        public void Reset() { _view = null; _rows = null; }
    }

    /// <summary>
    /// Used in passes: Begin drops dead rows and rewinds, Take hands out pooled rows in order and
    /// creates more only when they run out, and Spare visits the rows this pass did not take.
    /// Created counts every creation and is not reset by Clear.
    /// </summary>
    public sealed class RowPool<T> where T : class
    {
        readonly List<T> _rows = new List<T>();
        int _used;

        public int Created { get; private set; }
        public int Used { get { return _used; } }
        public IList<T> Rows { get { return _rows; } }

        public void Begin(Predicate<T> alive)
        {
            _rows.RemoveAll(row => !alive(row));
            _used = 0;
        }

        public T Take(Func<T> create)
        {
            if (_used < _rows.Count) return _rows[_used++];
            var value = create();
            Created++;
            _rows.Add(value);
            _used++;
            return value;
        }

        public void Spare(Action<T> each)
        {
            for (int i = _used; i < _rows.Count; i++) each(_rows[i]);
        }

        public void Clear()
        {
            _rows.Clear();
            _used = 0;
        }
    }
}
