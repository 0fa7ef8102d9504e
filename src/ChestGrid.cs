/*
 * Indexes items by position in square columns of CellSize across X and Z, so a range query scans
 * only the columns that overlap its bounding square. Add files an item in its column's list and
 * records that column in a reverse map, which Remove uses to find it. Add removes the item first,
 * so adding it again moves it. Near walks the covered columns, reports each occupied one through
 * CellRead, and filters their entries with SearchRangeRules.Within on the offset from the query
 * point.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Crafting
{
    /// <summary>
    /// Uniform grid in X, Z over per container positions; range search by
    /// cell.
    /// </summary>
    public sealed class ChestGrid<T>
    {
        public const float CellSize = 16f;
        private struct Cell : IEquatable<Cell>
        {
            internal int X, Z;
            public bool Equals(Cell other) => X == other.X && Z == other.Z;

            public override bool Equals(object other) =>
                other is Cell c && Equals(c);

            /// <summary>
            /// unchecked lets the multiplications wrap instead of throwing in a checked context;
            /// equal cells always give equal hashes.
            /// </summary>
            public override int GetHashCode() => unchecked(X * 73856093 ^ Z * 19349663);
        }

        private struct Entry { internal T Item; internal float X, Y, Z; }

        private readonly Dictionary<Cell, List<Entry>> _cells = new Dictionary<Cell, List<Entry>>();
        private readonly Dictionary<T, Cell> _where = new Dictionary<T, Cell>();

        public int Count => _where.Count;

        public Action<int, int> CellRead;

        /// <summary>
        /// Math.Floor rather than a cast puts negative coordinates in their own column: x = -1
        /// gives floor(-0.0625) = -1, while x = 15.9 gives 0.
        /// </summary>
        private static int Index(float value)
            => unchecked((int)Math.Floor(value / CellSize));

        public void Add(T item, float x, float y, float z)
        {
            // Only X and Z are checked because only they pick the column; on NaN or infinity the
            // call returns before Remove, so any earlier entry for the item stays where it was.
            if (item == null || float.IsNaN(x) || float.IsNaN(z)
                || float.IsInfinity(x) || float.IsInfinity(z)) return;
            Remove(item);
            var cell = new Cell { X = Index(x), Z = Index(z) };
            List<Entry> list;
            if (!_cells.TryGetValue(cell, out list))
                _cells[cell] = list = new List<Entry>();
            list.Add(new Entry { Item = item, X = x, Y = y, Z = z });
            _where[item] = cell;
        }

        public bool Remove(T item)
        {
            if (item == null) return false;
            Cell cell;
            if (!_where.TryGetValue(item, out cell)) return false;
            _where.Remove(item);
            var list = _cells[cell];
            var comparer = EqualityComparer<T>.Default;
            // Add keeps at most one entry per item, so the first match is the only one.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                if (comparer.Equals(list[i].Item, item))
                {
                    list.RemoveAt(i);
                    break;
                }
            }
            // Empty lists are dropped so Near neither scans nor reports empty columns.
            if (list.Count == 0) _cells.Remove(cell);
            return true;
        }

        public void Clear()
        {
            _cells.Clear();
            _where.Clear();
        }

        /// <summary>
        /// Adds every item within range of (x, y, z) to found and returns
        /// how many entries the touched cells held. A NaN or negative range
        /// reports nothing.
        /// </summary>
        public int Near(float x, float y, float z, float range, List<T> found)
        {
            if (found == null || !SearchRangeRules.Within(0f, 0f, 0f, range)
                || float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)) return 0;
            // The range's bounding square in column indices: x = 20 with range 10 spans Index(10)
            // = 0 to Index(30) = 1, two columns on that axis.
            int minX = Index(x - range), maxX = Index(x + range);
            int minZ = Index(z - range), maxZ = Index(z + range);
            // Cell read hook arg order is x then z.
            int count = 0;
            for (int cx = minX; cx <= maxX; cx++)
                for (int cz = minZ; cz <= maxZ; cz++)
                    if (_cells.TryGetValue(new Cell { X = cx, Z = cz }, out var list))
                    {
                        CellRead?.Invoke(cx, cz);
                        // count adds every entry in the touched columns, including those out of
                        // range, so it measures scan work rather than matches.
                        count += Collect(list, x, y, z, range, found);
                    }
            return count;
        }

        private static int Collect(List<Entry> entries, float x, float y, float z,
            float range, List<T> found)
        {
            foreach (var entry in entries)
                if (SearchRangeRules.Within(entry.X - x, entry.Y - y, entry.Z - z, range))
                    found.Add(entry.Item);
            return entries.Count;
        }
    }
}
