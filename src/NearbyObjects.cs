/*
 * Answers range questions around a point through SearchRangeRules. Sectors returns an empty list
 * when ZDOMan or ZoneSystem is missing or the range fails a zero-offset Within check. Otherwise it
 * collects ZDOs from zones within SectorRadius(range) of the position's zone.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Crafting;

internal static class NearbyObjects
{
    internal static bool Within(Vector3 origin, Vector3 position, float range)
    {
        var offset = position - origin;
        return SearchRangeRules.Within(offset.x, offset.y, offset.z, range);
    }

    internal static List<ZDO> Sectors(Vector3 position, float range)
    {
        var found = new List<ZDO>();
        if (ZDOMan.instance == null || ZoneSystem.instance == null || !SearchRangeRules.Within(0f, 0f, 0f, range)) return found;
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(position), new SimulationDistance(SearchRangeRules.SectorRadius(range), 0, true), found);
        return found;
    }
}
