/*
 * Pure checks for nearby repair, taking plain booleans and floats so the callers gather all game
 * state.
 */
namespace CyriBex.Crafting;

public static class NearbyRepairRules
{
    /// <summary>
    /// Compares squared distances: a radius of 10 accepts up to 100. A radius of zero or less
    /// rejects every piece.
    /// </summary>
    public static bool CanRepair(float distanceSquared, float radius, bool damaged, bool wardAccess, bool requiresStation, bool stationInRange, bool noPlacementCost, bool noWorkbench) =>
        radius > 0 && distanceSquared >= 0 && distanceSquared <= radius * radius && damaged && wardAccess && (!requiresStation || stationInRange || noPlacementCost || noWorkbench);

    public static bool CanUse(bool enabled, bool hammer, bool placeMode, bool blocked) => enabled && hammer && placeMode && !blocked;

    /// <summary>
    /// On a non-classic gamepad only JoyAltKeys acts as the modifier; otherwise AltPlace or
    /// JoyAltPlace does.
    /// </summary>
    public static bool AltUse(bool nonClassicGamepad, bool joyAltKeys, bool altPlace, bool joyAltPlace, bool useDown, bool joyUseDown, bool radial) =>
        !radial && (useDown || joyUseDown) && (nonClassicGamepad ? joyAltKeys : altPlace || joyAltPlace);
}
