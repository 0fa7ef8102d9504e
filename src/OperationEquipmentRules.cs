/*
 * Keeps the ordered list of equipped items last seen in a bag and reports whether a new read
 * differs by reference or order.
 */
using System;
using System.Collections.Generic;

namespace CyriBex.Crafting;

public sealed class OperationEquipmentRules<T> where T : class
{
    private readonly System.Collections.Generic.List<T> _equipped = new System.Collections.Generic.List<T>();
    public bool Read(IList<T> bag, Func<T, bool> equipped)
    {
        bool changed = false; int j = 0;
        // Overwrites or appends in place, so a change is reported only where the item at a
        // position is a different object.
        if (bag != null) foreach (var item in bag) if (item != null && equipped(item))
        {
            if (j == _equipped.Count) { _equipped.Add(item); changed = true; }
            else if (!ReferenceEquals(_equipped[j], item)) { _equipped[j] = item; changed = true; }
            j++;
        }
        // Fewer equipped items than before trims the tail and counts as a change; a null bag trims
        // everything.
        if (j < _equipped.Count) { _equipped.RemoveRange(j, _equipped.Count - j); changed = true; }
        return changed;
    }

    public void Clear() => _equipped.Clear();
}
