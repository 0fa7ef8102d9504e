/*
 * Decides that an enabled, player-placed torch should stop burning when it is not night.
 */
namespace CyriBex.Crafting;

public static class NightTorchRules
{
    public static bool Suppress(bool enabled, bool torch, bool placed, bool night) => enabled && torch && placed && !night;
}
