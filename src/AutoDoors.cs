using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using CyriBex.Core;
using UnityEngine;

namespace CyriBex.Crafting {
    //Opens player-built doors as the local player approaches and closes them again once nobody
    //is near or standing in the doorway. The two leaves of a gate move as one pair. A door that
    //is already open is left alone.
    public static class AutoDoors {
        /// <summary>
        /// One push by the feature: a single leaf or a pair, opened together and closed together.
        /// </summary>
        private sealed class DoorGroup {
            public Door First;
            //Null for a single leaf.
            public Door Second;
            //The up-to-one-second window in which a leaf may still read shut right after its
            //Interact.
            public float OpeningUntil;
            //Set once a scan observed the whole group open; only such a group is released when
            //it is found shut.
            public bool SeenOpen;
            /// <summary>
            /// Set when the close push is made. ClosingUntil then gives the leaves two seconds to
            /// read shut before the group is let go.
            /// </summary>
            public bool Closing;
            public float ClosingUntil;
        }

        /// <summary>
        /// Only groups in this list are ever closed by the feature.
        /// </summary>
        private static readonly List<DoorGroup> Opened = new List<DoorGroup>();
        //Doors this feature opened and let go of, kept from being reopened until the player has
        //walked off, with each one's pair partner.
        private static readonly Dictionary<Door, Door> ReleasedPartners = new Dictionary<Door, Door>();
        /// <summary>
        /// A released leaf is not reopened by Scan. ReleasedPartners lets a leaf be forgotten only
        /// once its partner is out of reach too.
        /// </summary>
        private static readonly HashSet<Door> Released = new HashSet<Door>();
        /// <summary>
        /// Scratch lists reused by every scan and cleared before use.
        /// </summary>
        private static readonly List<Door> Stale = new List<Door>();
        private static readonly List<Door> Doors = new List<Door>();
        private static readonly List<Piece> Pieces = new List<Piece>();
        private static readonly List<Character> InDoorway = new List<Character>();
        private static MethodInfo _canInteract;
        private static Setting<bool> _on;
        private static Setting<float> _range;
        //While set, the scan is skipped.
        internal static bool Paused;

        /// <summary>
        /// False until Init has run, and again after the registered reset.
        /// </summary>
        public static bool On => _on != null && _on.Value;

        //The live switch, for the page's own bindings.
        internal static Setting<bool> Switch => _on;

        //The live range, for showing the rule and what it governs beside its knob.
        public static float Range => _range != null ? AutoDoorsRules.ClampRange(_range.Value) : AutoDoorsRules.DefaultRange;

        //Leaves the feature is tracking, both members of a pair counted - for the report.
        internal static int Tracked {
            get {
                var count = 0;
                foreach (var group in Opened) count += group.Second == null ? 1 : 2;
                return count;
            }
        }

        public static void Init(SettingsPage page) {
            _on = page.Toggle("auto_doors", "Auto doors", true, default(SettingPolicy), false);
            //In half-metre steps.
            _range = page.Slider("auto_doors_range", "Auto door range",
                AutoDoorsRules.DefaultRange, AutoDoorsRules.MinRange, AutoDoorsRules.MaxRange,
                AutoDoorsRules.RangeStep, default(SettingPolicy), true);
            // If CanInteract is not found, Interactable treats every door as interactable.
            _canInteract = AccessTools.Method(typeof(Door), "CanInteract");
            // The runner survives scene loads, so scanning carries on across them.
            var go = new GameObject("CyriBex.AutoDoors");
            UnityEngine.Object.DontDestroyOnLoad(go);
            go.AddComponent<Runner>();
            LedgerTrack.Object(go, "crafting auto doors runner");
            // After this reset On reads false and Range falls back to DefaultRange until Init runs
            // again.
            Ledger.Add("crafting auto doors state", () => {
                Opened.Clear();
                Released.Clear();
                ReleasedPartners.Clear();
                Paused = false;
                _on = null;
                _range = null;
            });
        }

        internal static string Describe() =>
            "doors on=" + On + " range=" + Range.ToString("0.#") + " tracked=" + Tracked;

        internal static bool IsTracked(Door door) {
            if (door == null) return false;
            foreach (var group in Opened)
                if (group.First == door || group.Second == door) return true;
            return false;
        }

        internal static void ForgetAll() {
            Opened.Clear();
            Released.Clear();
            ReleasedPartners.Clear();
        }

        internal static bool IsOpen(Door door) {
            // A door without a valid network view reads shut. Accessible rejects it, so it is
            // never pushed.
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return false;
            return door.m_nview.GetZDO().GetInt(ZDOVars.s_state) != 0;
        }

        private static bool Accessible(Door door) {
            if (door == null || door.m_nview == null || !door.m_nview.IsValid()) return false;
            return !door.m_checkGuardStone || PrivateArea.CheckAccess(door.transform.position, 0f, false, false);
        }

        private static bool Interactable(Door door) {
            return door != null && (_canInteract == null || (bool) _canInteract.Invoke(door, null));
        }

        //Walking between a pair puts the player under neither center, so the pair's own range
        //would close it around them. Standing within the doorway counts as being near and
        //keeps it open.
        private static bool SomeoneInDoorway(Door door) {
            InDoorway.Clear();
            var pos = Center(door);
            // The cylinder's farthest point lies about 2.7 from its center, inside this 3.5
            // search.
            Character.GetCharactersInRange(pos, 3.5f, InDoorway);
            for (var i = 0; i < InDoorway.Count; i++) {
                var character = InDoorway[i];
                if (character == null || character.IsDead()) continue;
                var offset = character.transform.position - pos;
                if (AutoDoorsRules.InDoorway(offset.x, offset.y, offset.z)) return true;
            }
            return false;
        }

        //Distances are measured from the door's center.
        private static float Distance(Door door, Vector3 pos) => (Center(door) - pos).magnitude;

        //Called at 5 Hz.
        internal static void Scan() {
            var player = Player.m_localPlayer;
            // Tracking is dropped without pushing anything, so doors left open stay open.
            if (player == null || player.IsDead() || !On) {
                //Nothing to manage: forget every tracked door.
                Opened.Clear();
                Released.Clear();
                ReleasedPartners.Clear();
                return;
            }
            var pos = player.transform.position;
            var range = Range;

            //Bookkeeping for what this feature has opened itself.
            for (var i = Opened.Count - 1; i >= 0; i--) {
                var group = Opened[i];
                //A pair whose first leaf was destroyed goes on as a single.
                if (group.First == null) { group.First = group.Second; group.Second = null; }
                var first = group.First;
                var second = group.Second;
                if (first == null) { Opened.RemoveAt(i); continue; }
                var firstOpen = IsOpen(first);
                // A single leaf counts its missing second as open, so only the first is tested.
                var secondOpen = second == null || IsOpen(second);
                //A group that is not fully open waits out its opening window and is then
                //dropped, released if it had been seen open.
                if (!group.Closing && !(firstOpen && secondOpen)) {
                    // Still inside the opening window: the group is neither dropped nor closed
                    // this scan.
                    if (Time.unscaledTime < group.OpeningUntil) continue;
                    if (AutoDoorsRules.ReleaseAfterShut(group.SeenOpen)) Release(group);
                    Opened.RemoveAt(i);
                    continue;
                }
                //Observed fully open: the opening window is over.
                if (firstOpen && secondOpen) { group.OpeningUntil = 0f; group.SeenOpen = true; }
                if (group.Closing) {
                    //Every leaf already shut: the group is done.
                    if (!firstOpen && (second == null || !secondOpen)) {
                        Opened.RemoveAt(i);
                        continue;
                    }
                    // A group that would not shut in two seconds is released, so it is not pushed
                    // again until the player walks off.
                    if (Time.unscaledTime >= group.ClosingUntil) { Release(group); Opened.RemoveAt(i); }
                    continue;
                }
                //Close once the player is beyond the close range of both leaves and nobody
                //stands in either doorway.
                if (!AutoDoorsRules.PairCanClose(Distance(first, pos),
                        second == null ? Distance(first, pos) : Distance(second, pos), range,
                        SomeoneInDoorway(first),
                        second != null && SomeoneInDoorway(second))) continue;
                //Without access every push bounces on its own popup, which would
                //open and shut forever.
                if (firstOpen && (!Accessible(first) || !Interactable(first))) continue;
                if (second != null && secondOpen && (!Accessible(second) || !Interactable(second))) continue;
                // Closing is set before the push, so an open reading during the close does not
                // count as a new opening.
                group.Closing = true;
                group.ClosingUntil = Time.unscaledTime + 2f;
                //Only leaves still open are pushed.
                if (firstOpen) first.Interact(player, false, false);
                if (second != null && secondOpen) second.Interact(player, false, false);
            }

            //Released doors are forgotten once the player is beyond close range of them and of
            //their partner.
            Stale.Clear();
            // Stale doors are removed in a second loop, because a HashSet cannot change while it
            // is enumerated.
            foreach (var door in Released)
                if (door == null || AutoDoorsRules.BeyondCloseRange(Distance(door, pos), range)) Stale.Add(door);
            foreach (var door in Stale) {
                if (!ReleasedPartners.TryGetValue(door, out var partner) || partner == null ||
                    AutoDoorsRules.BeyondCloseRange(Distance(partner, pos), range))
                    { Released.Remove(door); ReleasedPartners.Remove(door); }
            }

            //Open the doors in range, each together with its pair partner.
            Pieces.Clear();
            Doors.Clear();
            // With the default range the lookup reaches 1.75 + 4 = 5.75, enough for the partner of
            // a leaf at the scan's edge to be listed.
            Piece.GetAllPiecesInRadius(pos,
                AutoDoorsRules.ScanRadius(range) + AutoDoorsRules.PartnerLookupReach, Pieces);
            foreach (var piece in Pieces) {
                if (piece == null) continue;
                var door = piece.GetComponent<Door>();
                if (door != null && AutoDoorsRules.Manages(On, piece.IsPlacedByPlayer(),
                        door.m_keyItem != null)) Doors.Add(door);
            }

            foreach (var door in Doors) {
                // A door that is already open, tracked or released is left alone.
                if (IsOpen(door) || IsTracked(door) || Released.Contains(door)) continue;
                var second = FindPartner(door);
                // If the partner is engaged in any way, the pair is skipped rather than opening
                // one leaf alone.
                if (second != null && (Released.Contains(second) || IsTracked(second) || IsOpen(second))) continue;
                // A pair opens when either leaf is in range.
                if (!AutoDoorsRules.InOpenRange(Distance(door, pos), range) &&
                    (second == null || !AutoDoorsRules.InOpenRange(Distance(second, pos), range))) continue;
                // Both leaves are checked before either is pushed, so a pair never half-opens for
                // lack of access.
                if (!Accessible(door) || !Interactable(door)) continue;
                if (second != null && (!Accessible(second) || !Interactable(second))) continue;

                door.Interact(player, false, false);
                if (second != null) second.Interact(player, false, false);
                // OpenWait covers the delay before the pushed state reads open.
                Opened.Add(new DoorGroup { First = door, Second = second, OpeningUntil = Time.unscaledTime + AutoDoorsRules.OpenWait });
            }

            Pieces.Clear();
            Doors.Clear();
            Stale.Clear();
        }

        private static void Release(DoorGroup group) {
            // Partners are mapped both ways, so either leaf can find the other.
            Released.Add(group.First);
            if (group.Second == null) return;
            Released.Add(group.Second);
            ReleasedPartners[group.First] = group.Second;
            ReleasedPartners[group.Second] = group.First;
        }

        //The door's center in world space: its origin shifted along local x by the prefab's offset.
        private static Vector3 Center(Door door) {
            AutoDoorsRules.TryPairGeometry(Utils.GetPrefabName(door.gameObject), out var offset, out _);
            return door.transform.TransformPoint(new Vector3(offset, 0f, 0f));
        }

        private static bool Pairable(Door door) {
            return AutoDoorsRules.TryPairGeometry(Utils.GetPrefabName(door.gameObject), out _, out _);
        }

        //The leaf a door opens with: a pairable leaf of the same prefab whose single match reads
        //parallel, a span away, and finds this door as its own single match. Anything else opens
        //alone.
        private static Door FindPartner(Door door) {
            // The match must be mutual. Otherwise a middle leaf between two others could be
            // claimed twice.
            var partner = FindUniquePartner(door);
            return partner != null && FindUniquePartner(partner) == door ? partner : null;
        }

        private static Door FindUniquePartner(Door door) {
            if (!Pairable(door)) return null;
            var center = Center(door);
            AutoDoorsRules.TryPairGeometry(Utils.GetPrefabName(door.gameObject), out _, out var span);
            float yaw = door.transform.eulerAngles.y;
            Door best = null;
            // Only managed doors within the lookup radius are candidates.
            foreach (var other in Doors) {
                if (other == door || Utils.GetPrefabName(other.gameObject) != Utils.GetPrefabName(door.gameObject)) continue;
                var otherCenter = Center(other);
                if (!AutoDoorsRules.FormsPair(center.x, center.y, center.z, yaw, otherCenter.x, otherCenter.y, otherCenter.z,
                        other.transform.eulerAngles.y, span)) continue;
                //Two plausible partners: step back rather than guess.
                if (best != null) return null;
                best = other;
            }
            return best;
        }

        private sealed class Runner : MonoBehaviour {
            private float _next;

            private void Update() {
                // While paused the next scan is pushed 0.2 ahead, so the first scan after a pause
                // waits one interval. Unscaled time keeps the pace independent of the time scale.
                if (Paused) { _next = Time.unscaledTime + AutoDoorsRules.ScanInterval; return; }
                if (Time.unscaledTime < _next) return;
                _next = Time.unscaledTime + AutoDoorsRules.ScanInterval;
                Scan();
            }
        }
    }
}
