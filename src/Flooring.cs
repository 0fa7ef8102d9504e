/*
 * Lets floor pieces count as shelter and lets fires and smelters be placed on them, all behind one
 * shared toggle. FloorAbove casts upward for the nearest leaky-tagged floor and feeds the roof
 * postfixes on Cover and WearNTear. Lift, Restore and RefusedAt bracket
 * Player.UpdatePlacementGhost: they clear a ghost's placement bans before the original runs, set
 * them back after it, then check what lies underfoot. The wear prefix and finalizer likewise clear
 * and restore m_noRoofWear around one UpdateWear call. FloorRules holds the plain decisions these
 * steps consult.
 */
using HarmonyLib;
using CyriBex.Core;
using System;
using UnityEngine;

namespace CyriBex.Crafting
{
    public static class Flooring
    {
        /// <summary>
        /// Null before Init and after the ledger teardown, which makes RoofOn and every alias of it
        /// read false.
        /// </summary>
        private static Setting<bool> _roof;
        private static Harmony _harmony;

        public static bool RoofOn => _roof != null && _roof.Value;
        /// <summary>
        /// FiresOn, SmeltersOn and DecayOff all follow this one toggle, so turning it off stops
        /// sheltering, fire and smelter placement on floors, and the rain-wear skip together.
        /// </summary>
        public static bool FiresOn => RoofOn;

        public static void Init(SettingsPage page)
        {
            _roof = page.Toggle("floor_roof", "Floors shelter", true, SettingPolicy.Shared);
            _harmony = new Harmony("miteren.cyribex.crafting.flooring");
            _harmony.PatchAll(typeof(Patches));
            LedgerTrack.Patch(_harmony, "crafting flooring");
            // The teardown only drops the setting; with it gone, every patch below falls through
            // to the game's own result.
            Ledger.Add("crafting flooring state", () => _roof = null);
        }

        public static bool SmeltersOn => RoofOn;
        public static bool DecayOff => RoofOn;
        /// <summary>
        /// Shared hit buffer for FloorAbove; SphereCastNonAlloc fills at most 128 entries and drops
        /// any further hits.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[128];

        /// <summary>
        /// Zero means not yet computed, so the mask is built on the first call.
        /// </summary>
        private static int _mask;

        internal static bool IsFloor(Piece piece)
            => piece != null && FloorRules.IsFloor(piece.gameObject.name, piece.m_name);

        /// <summary>
        /// Returns the closest hit whose collider is tagged leaky, lies between 0 and
        /// MaxShelterHeight, and belongs to a piece IsFloor accepts, or null when there is none.
        /// When self is given, hits that Utils.IsAncestor relates to self are skipped. Example:
        /// hits at 1.5 (an untagged beam) and 3 (a leaky floor) yield the floor, because the beam
        /// fails the tag test before its distance is compared.
        /// </summary>
        internal static GameObject FloorAbove(Vector3 pos, Transform self)
        {
            if (_mask == 0)
            {
                _mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            }
            // The cast reaches MaxShelterHeight.
            int count = Physics.SphereCastNonAlloc(pos, 0.1f, Vector3.up, Hits, FloorRules.MaxShelterHeight, _mask);
            GameObject best = null;
            float bestDist = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                Collider col = Hits[i].collider;
                if (col == null || !col.gameObject.CompareTag("leaky")) { continue; }
                float distance = Hits[i].distance;
                // Distance is tested before the costlier GetComponentInParent lookup; a hit at the
                // same distance as the current best never replaces it.
                if (!FloorRules.Shelters(distance) || distance >= bestDist) { continue; }
                if (self != null && Utils.IsAncestor(col.transform, self)) { continue; }
                if (!IsFloor(col.GetComponentInParent<Piece>())) { continue; }
                best = col.gameObject;
                bestDist = distance;
            }
            return best;
        }

        /// <summary>
        /// Casts straight down from FootRise above pos for one unit, so it finds what lies from 0.5
        /// above to 0.5 below pos, ignoring triggers. Returns the Piece owning the hit collider, or
        /// null when nothing is hit or the hit has no Piece parent.
        /// </summary>
        internal static Piece Underfoot(Vector3 pos)
        {
            if (_footMask == 0)
            {
                // Unlike the roof mask, this one includes piece_nonsolid, so nonsolid pieces count
                // as footing.
                _footMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "terrain", "vehicle");
            }
            const float FootDist = 1f;
            if (!Physics.Raycast(pos + Vector3.up * FloorRules.FootRise, Vector3.down, out RaycastHit hit, FootDist, _footMask, QueryTriggerInteraction.Ignore))
            {
                return null;
            }
            return hit.collider.GetComponentInParent<Piece>();
        }

        internal static bool IsWood(Piece piece)
        {
            WearNTear wnt = piece == null ? null : piece.GetComponent<WearNTear>();
            // Only the Wood and HardWood material types count; a piece without WearNTear is never
            // wood.
            return wnt != null && (wnt.m_materialType == WearNTear.MaterialType.Wood || wnt.m_materialType == WearNTear.MaterialType.HardWood);
        }

        internal static bool IsFire(Piece piece)
        {
            // A Fireplace on an inactive child counts as well, and a Fire comfort group is enough
            // on its own.
            return piece != null && FloorRules.IsFire(
                piece.GetComponentInChildren<Fireplace>(true) != null,
                piece.m_comfortGroup == Piece.ComfortGroup.Fire);
        }

        internal static bool IsSmelter(Piece piece)
            => piece != null && piece.GetComponentInChildren<Smelter>(true) != null;
        // The placement bans (`notOnWood` and the ground-only flags) are lifted for a fire or a
        // smelter, so a floor can hold it.
        internal static int Lift(Piece ghost)
        {
            // Returns a bit mask of the flags it cleared, so Restore sets back exactly those, and
            // 0 means nothing changed. A fire is never also tested as a smelter. Example: a fire
            // with m_notOnWood and m_groundOnly set yields 1 | 2 = 3, and both flags become false.
            if (ghost == null) { return 0; }
            bool fire = IsFire(ghost);
            bool smelter = !fire && IsSmelter(ghost);
            bool enabled = (fire && FiresOn) || (smelter && SmeltersOn);
            int mask = 0;
            if (FloorRules.LiftWoodBan(enabled, true, ghost.m_notOnWood))
            {
                ghost.m_notOnWood = false;
                mask |= WoodLifted;
            }
            if (FloorRules.LiftGroundOnly(enabled, true, ghost.m_groundOnly))
            {
                ghost.m_groundOnly = false;
                mask |= GroundLifted;
            }
            if (FloorRules.LiftGroundPiece(enabled, true, ghost.m_groundPiece))
            {
                ghost.m_groundPiece = false;
                mask |= GroundPieceLifted;
            }
            return mask;
        }

        internal static void Restore(Piece ghost, int mask)
        {
            // Only ever sets flags back to true; fields whose bits are absent keep whatever the
            // original left.
            if ((mask & WoodLifted) != 0) { ghost.m_notOnWood = true; }
            if ((mask & GroundLifted) != 0) { ghost.m_groundOnly = true; }
            if ((mask & GroundPieceLifted) != 0) { ghost.m_groundPiece = true; }
        }

        internal static bool RefusedAt(Vector3 pos, int mask)
        {
            // The lifted bans still apply away from floors. With the wood ban lifted, a wooden
            // piece underfoot that is not a floor refuses. With either ground ban lifted, any
            // non-floor piece underfoot refuses, while having no piece underfoot passes. Example:
            // mask 2 over a stone wall refuses, but over a floor or over no piece it passes.
            Piece underneath = Underfoot(pos);
            bool floor = IsFloor(underneath);
            return FloorRules.StillRefused((mask & WoodLifted) != 0, IsWood(underneath), floor)
                || FloorRules.GroundStillRefused((mask & (GroundLifted | GroundPieceLifted)) != 0, underneath != null, floor);
        }

        private static int _footMask;

        private const int WoodLifted = 1;
        private const int GroundLifted = 2;
        private const int GroundPieceLifted = 4;

        private static class Patches
        {
            [HarmonyPatch(typeof(Cover), nameof(Cover.IsUnderRoof))]
            [HarmonyPostfix]
            private static void IsUnderRoof(Vector3 startPos, ref bool __result)
            {
                // Only turns a false into true; a roof the game already found is never overridden.
                if (!__result && RoofOn && FloorAbove(startPos, null) != null) { __result = true; }
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveRoof))]
            [HarmonyPrefix]
            private static void HaveRoofBefore(WearNTear __instance)
            {
                // With the toggle on there is nothing to undo, because HaveRoofAfter stores leaky
                // floors itself.
                if (RoofOn) { return; }
                GameObject roof = __instance.m_roof;
                // With the toggle off, a leaky object held in m_roof, such as a floor
                // HaveRoofAfter stored earlier, is cleared before the original runs.
                if (roof != null && roof.CompareTag("leaky")) { __instance.m_roof = null; }
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.HaveRoof))]
            [HarmonyPostfix]
            private static void HaveRoofAfter(WearNTear __instance, ref bool __result)
            {
                if (__result || !RoofOn) { return; }
                Transform transform = __instance.transform;
                // Probes from the piece's own roof-check height and passes its transform as self
                // for FloorAbove's ancestor test.
                GameObject above = FloorAbove(transform.position + new Vector3(0f, __instance.m_roofCheckOffset, 0f), transform);
                if (above == null) { return; }
                // Storing the floor in m_roof is what lets HaveRoofBefore clear it once the toggle
                // is turned off.
                __instance.m_roof = above;
                __result = true;
            }

            // Prefix/original/finalizer keep identical field/target state even if the original throws.
            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
            [HarmonyPrefix]
            private static void GhostBefore(Player __instance, ref int __state)
            {
                GameObject ghost = __instance.m_placementGhost;
                // __state carries Lift's mask to the finalizer; with no ghost it is 0 and the
                // finalizer does nothing.
                __state = ghost == null ? 0 : Lift(ghost.GetComponent<Piece>());
            }

            [HarmonyPatch(typeof(Player), nameof(Player.UpdatePlacementGhost))]
            [HarmonyFinalizer]
            private static void GhostAfter(Player __instance, int __state)
            {
                if (__state == 0) { return; }
                GameObject ghost = __instance.m_placementGhost;
                Piece piece = ghost == null ? null : ghost.GetComponent<Piece>();
                if (piece == null) { return; }
                // Flags are restored before the placement check, and also when the original threw,
                // since a finalizer runs either way.
                Restore(piece, __state);
                if (__instance.m_placementStatus != Player.PlacementStatus.Valid) { return; }
                // Only a placement the game already judged valid is examined, and RefusedAt,
                // probing under the ghost's current position, can only make it invalid.
                if (!RefusedAt(ghost.transform.position, __state)) { return; }
                __instance.m_placementStatus = Player.PlacementStatus.Invalid;
                __instance.SetPlacementGhostValid(false);
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
            [HarmonyPrefix]
            private static void WearBefore(WearNTear __instance, ref bool __state)
            {
                // __state records whether m_noRoofWear was cleared, so the finalizer restores it
                // only in that case.
                __state = false;
                // Candidates are pieces with roof wear enabled, during wet weather, with the
                // toggle on; a submerged floor keeps its rain wear.
                if (!DecayOff || !__instance.m_noRoofWear || !EnvMan.IsWet()) { return; }
                if (!FloorRules.SkipsRainWear(true, IsFloor(__instance.GetComponent<Piece>()), __instance.IsUnderWater()))
                {
                    return;
                }
                // Cleared for this one UpdateWear call only, so the floor skips rain wear without
                // the piece's setting changing for good.
                __instance.m_noRoofWear = false;
                __state = true;
            }

            [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateWear))]
            [HarmonyFinalizer]
            private static void WearAfter(WearNTear __instance, bool __state)
            {
                // As a finalizer, this restores the flag even when UpdateWear throws.
                if (__state) { __instance.m_noRoofWear = true; }
            }
        }

    }

    public static class FloorRules
    {
        public const float MaxShelterHeight = 10f;
        public const float FootRise = 0.5f;
        public const float FootDrop = 0.5f;

        /// <summary>
        /// A piece is a floor when either name contains "floor" in any case; null or empty names
        /// never match.
        /// </summary>
        public static bool IsFloor(string prefabName, string pieceName)
            => Has(prefabName) || Has(pieceName);

        private static bool Has(string name)
            => !string.IsNullOrEmpty(name)
            && name.IndexOf("floor", StringComparison.OrdinalIgnoreCase) >= 0;
        /// <summary>
        /// Inclusive at both ends: a hit exactly 10 above still shelters, and a negative distance
        /// never does.
        /// </summary>
        public static bool Shelters(float distance) => distance >= 0f && distance <= MaxShelterHeight;
        public static bool LiftWoodBan(bool enabled, bool isFire, bool notOnWood) => enabled && isFire && notOnWood;
        public static bool StillRefused(bool lifted, bool hitWood, bool hitIsFloor) => lifted && hitWood && !hitIsFloor;
        public static bool LiftGroundOnly(bool enabled, bool applies, bool groundOnly) => enabled && applies && groundOnly;
        /// <summary>
        /// Refuses only over a piece that is not a floor; with no piece underfoot it passes.
        /// </summary>
        public static bool GroundStillRefused(bool lifted, bool hitIsPiece, bool hitIsFloor) => lifted && hitIsPiece && !hitIsFloor;
        public static bool IsFire(bool hasFireplace, bool comfortIsFire) => hasFireplace || comfortIsFire;
        public static bool LiftGroundPiece(bool enabled, bool applies, bool groundPiece) => enabled && applies && groundPiece;
        public static bool SkipsRainWear(bool enabled, bool isFloor, bool submerged = false) => enabled && isFloor && !submerged;
    }
}
