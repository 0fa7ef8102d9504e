/*
 * Stores item stacks against the player's character, per named source, as text in
 * Player.m_customData, and rebuilds them as game items when asked. KeptRules.Source builds a
 * source from a module and a world id. Keep appends an entry, Kept returns a rebuilt snapshot and
 * Retire takes units back. Every call reads the whole text for that source, changes the list and
 * writes it all back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    public static class KeptRules
    {
        /// <summary>
        /// Example: module "bank" and world 42 give "bank.42". The invariant culture keeps the
        /// digits the same on every locale.
        /// </summary>
        public static string Source(string module, long worldUid) => module + "." + worldUid.ToString(CultureInfo.InvariantCulture);
    }

    // One kept stack: Item.m_stack is the units kept.
    public sealed class KeptItem
    {
        public long Id { get; internal set; }
        public ItemDrop.ItemData Item { get; internal set; }
    }

    // Items kept with the character (Player.m_customData), per source, until handed over.
    public static class InventoryPersistence
    {
        private const string Prefix = "cyribex.kept.";

        private sealed class Entry
        {
            public long Id;
            public string Prefab;
            public int Stack, Quality, Variant, WorldLevel;
            public float Durability;
        }

        public static bool Keep(Player player, string source, ItemDrop.ItemData item, int units)
        {
            // The prefab must resolve by name now, because Kept later rebuilds the item from that
            // name alone.
            if (units <= 0 || !Keepable(player, source, item)) return false;
            var entries = Read(player, source, out long next);
            entries.Add(new Entry
            {
                Id = next, Prefab = item.m_dropPrefab.name, Stack = units, Quality = item.m_quality,
                Variant = item.m_variant, WorldLevel = item.m_worldLevel, Durability = item.m_durability,
            });
            // The stored counter moves past the id just used, so a later Keep does not repeat it
            // while entries remain.
            Write(player, source, entries, next + 1);
            return true;
        }

        // Checks only; stores nothing.
        public static bool CanKeep(Player player, string source, List<ItemDrop.ItemData> items)
            => items != null && items.All(item => Keepable(player, source, item));

        // A snapshot: Keep and Retire may run while it is enumerated.
        public static List<KeptItem> Kept(Player player, string source)
        {
            var kept = new List<KeptItem>();
            if (player == null || string.IsNullOrEmpty(source)) return kept;
            foreach (var entry in Read(player, source, out _))
            {
                // Entries whose prefab no longer resolves are skipped here but stay stored.
                var prefab = Prefab(entry.Prefab);
                if (prefab == null) continue;
                // Clones the prefab's item data so the shared fields come from the prefab, then
                // overlays the stored per-stack fields.
                var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
                item.m_dropPrefab = prefab;
                item.m_stack = entry.Stack;
                item.m_quality = entry.Quality;
                item.m_variant = entry.Variant;
                item.m_worldLevel = entry.WorldLevel;
                item.m_durability = entry.Durability;
                kept.Add(new KeptItem { Id = entry.Id, Item = item });
            }
            return kept;
        }

        public static bool Retire(Player player, string source, long id, int units)
        {
            if (player == null || units <= 0) return false;
            var entries = Read(player, source, out long next);
            var entry = entries.FirstOrDefault(e => e.Id == id);
            // Asking for more than the stack fails with no change; taking exactly the stack
            // removes the entry.
            if (entry == null || units > entry.Stack) return false;
            entry.Stack -= units;
            if (entry.Stack == 0) entries.Remove(entry);
            // Keeps next unchanged. If the last entry went, Write removes the key and ids start
            // again at 1.
            Write(player, source, entries, next);
            return true;
        }

        private static bool Keepable(Player player, string source, ItemDrop.ItemData item)
            => player != null && !string.IsNullOrEmpty(source) && item != null && item.m_dropPrefab != null
                && Prefab(item.m_dropPrefab.name) != null;

        private static GameObject Prefab(string name)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab != null && prefab.GetComponent<ItemDrop>() != null ? prefab : null;
        }

        // Stored as a first line "next id", then one tab-separated line per entry.
        private static List<Entry> Read(Player player, string source, out long next)
        {
            // A missing or empty key leaves next at 1. An unparsable first line sets next to 0
            // through TryParse, and the Math.Max after the loop lifts it.
            next = 1;
            var entries = new List<Entry>();
            if (!player.m_customData.TryGetValue(Prefix + source, out var text) || string.IsNullOrEmpty(text)) return entries;
            var lines = text.Split('\n');
            long.TryParse(lines[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out next);
            foreach (var line in lines.Skip(1))
            {
                var fields = line.Split('\t');
                // Lines with fewer than seven tab fields, such as an empty trailing line, are
                // skipped.
                if (fields.Length < 7) continue;
                entries.Add(new Entry
                {
                    Id = long.Parse(fields[0], CultureInfo.InvariantCulture), Prefab = fields[1],
                    Stack = int.Parse(fields[2], CultureInfo.InvariantCulture), Quality = int.Parse(fields[3], CultureInfo.InvariantCulture),
                    Variant = int.Parse(fields[4], CultureInfo.InvariantCulture), WorldLevel = int.Parse(fields[5], CultureInfo.InvariantCulture),
                    Durability = float.Parse(fields[6], CultureInfo.InvariantCulture),
                });
            }
            // Guards against a lost or low counter. A header of "3" with ids 1 and 5 gives next 6,
            // and no entries with a header of 0 gives 1.
            next = Math.Max(next, entries.Count == 0 ? 1 : entries.Max(e => e.Id) + 1);
            return entries;
        }

        private static void Write(Player player, string source, List<Entry> entries, long next)
        {
            // An empty list removes the key instead of storing a bare counter.
            if (entries.Count == 0)
            {
                player.m_customData.Remove(Prefix + source);
                return;
            }
            var lines = new List<string> { next.ToString(CultureInfo.InvariantCulture) };
            // Fields are written in the order Read expects. Durability uses the round-trip "R"
            // format so the float reads back equal.
            lines.AddRange(entries.Select(e => string.Join("\t", e.Id.ToString(CultureInfo.InvariantCulture), e.Prefab,
                e.Stack.ToString(CultureInfo.InvariantCulture), e.Quality.ToString(CultureInfo.InvariantCulture),
                e.Variant.ToString(CultureInfo.InvariantCulture), e.WorldLevel.ToString(CultureInfo.InvariantCulture),
                e.Durability.ToString("R", CultureInfo.InvariantCulture))));
            player.m_customData[Prefix + source] = string.Join("\n", lines);
        }
    }
}
