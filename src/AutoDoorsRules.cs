using System;

namespace CyriBex.Crafting {
    //The pure decision layer behind the door autopilot. The runtime scan only does the engine
    //calls; the governing arithmetic lives here.
    public static class AutoDoorsRules {
        /// <summary>
        /// Ranges are metres from a door's center. Stored values are clamped to MinRange..MaxRange
        /// before use.
        /// </summary>
        public const float DefaultRange = 1.5f;
        public const float MinRange = 0.5f;
        public const float MaxRange = 8f;
        //The step the settings slider moves in.
        public const float RangeStep = 0.5f;
        //Hysteresis: a door opens when someone comes within Range and closes only once both doors
        //of a pair are beyond Range + CloseMargin, so a player standing in the threshold does not
        //flap it.
        public const float CloseMargin = 0.5f;
        //Somebody standing among a pair touches neither center, so nothing else would keep it
        //open. A pair never closes while anyone is inside this cylinder around a leaf's center.
        public const float DoorwayRadius = 1f;
        /// <summary>
        /// Half-height of the doorway cylinder: a character up to 2.5 above or below the center
        /// still counts.
        /// </summary>
        public const float DoorwayHeight = 2.5f;
        /// <summary>
        /// Seconds between scans, so 5 scans a second.
        /// </summary>
        public const float ScanInterval = 0.2f;
        /// <summary>
        /// At the default range the scan reaches 1.5 + 0.25 = 1.75.
        /// </summary>
        public const float LookupMargin = 0.25f;
        //The usual distance between the centers of a pair's two leaves.
        public const float PairSpan = 2f;
        //Extra reach of the scan, so that a leaf in range still finds a partner standing further off.
        public const float PartnerLookupReach = 4f;
        /// <summary>
        /// One tolerance serves the height, depth and span checks of FormsPair.
        /// </summary>
        public const float PairTolerance = 0.15f;
        /// <summary>
        /// Seconds a freshly pushed group may still read shut before it is given up.
        /// </summary>
        public const float OpenWait = 1f;
        public static bool InDoorway(float x, float y, float z) {
            //x and z are the standing position relative to the door center; the threshold sits
            //between the two doors, straddled or not.
            return x * x + z * z <= DoorwayRadius * DoorwayRadius && Math.Abs(y) <= DoorwayHeight;
        }
        //The center offset and pair span of the door prefabs that can form a pair.
        public static bool TryPairGeometry(string prefab, out float offset, out float span) {
            // Unknown prefabs return false but still leave offset 0 and span PairSpan, so Center
            // falls back to the door's origin.
            offset = 0f;
            span = PairSpan;
            switch (prefab) {
                case "wood_door":
                case "wood_gate":
                case "darkwood_gate":
                case "iron_grate":
                    return true;
                case "flametal_gate":
                    offset = 0.2f;
                    span = 1.5f;
                    return true;
                case "piece_dvergr_wood_door":
                case "ashwood_door":
                    offset = -1f;
                    return true;
                default:
                    return false;
            }
        }
        /// <summary>
        /// Yaws are in degrees. Example: A at (0,0,0) yaw 0 and B at (-2,0,0) yaw 180 give depth 0
        /// and span -2 + 2 = 0, so they pair. With mirrored yaws the test also holds with A and B
        /// swapped.
        /// </summary>
        public static bool FormsPair(float ax, float ay, float az, float yawA, float bx, float by, float bz, float yawB,
            float span = PairSpan) {
            // Cos below -0.996 means the yaws differ by 180 degrees, give or take about 5.
            var yawAtRad = (double) yawA * Math.PI / 180d;
            var yawBtRad = (double) yawB * Math.PI / 180d;
            var xStep = bx - ax;
            var zStep = bz - az;
            return Math.Abs(ay - by) <= PairTolerance &&
                //The leaves face opposite ways: a pair is two mirrored halves.
                Math.Cos(yawAtRad - yawBtRad) < -0.996 &&
                //They stand on one line, not one behind the other...
                Math.Abs(xStep * Math.Sin(yawAtRad) + zStep * Math.Cos(yawAtRad)) <= PairTolerance &&
                //...and one span apart along it.
                Math.Abs(xStep * Math.Cos(yawAtRad) - zStep * Math.Sin(yawAtRad) + span) <= PairTolerance;
        }
        /// <summary>
        /// A single leaf passes its own distance twice. At range 1.5, distances 1.8 and 2.3 keep a
        /// pair open, while 2.1 and 2.3 let it close.
        /// </summary>
        public static bool PairCanClose(float distanceA, float distanceB, float range, bool occupiedA, bool occupiedB) {
            return BeyondCloseRange(distanceA, range) && BeyondCloseRange(distanceB, range) && !occupiedA && !occupiedB;
        }
        public static bool KeepTrackingAfterClose(bool stillOpen) {
            return stillOpen;
        }
        //Only a group that was observed open is released on being found shut.
        public static bool ReleaseAfterShut(bool seenOpen) {
            return seenOpen;
        }
        /// <summary>
        /// Example: 10 becomes 8 and 0.2 becomes 0.5.
        /// </summary>
        public static float ClampRange(float range) {
            return Math.Max(MinRange, Math.Min(MaxRange, range));
        }
        public static float OpenRange(float range) {
            return ClampRange(range);
        }
        /// <summary>
        /// Range 1.5 opens at 1.5 or less and closes only beyond 2.0.
        /// </summary>
        public static float CloseRange(float range) {
            return ClampRange(range) + CloseMargin;
        }
        //How far the scan reaches for doors to open: the open range plus a small margin.
        public static float ScanRadius(float range) {
            return OpenRange(range) + LookupMargin;
        }
        public static bool Manages(bool on, bool placedByPlayer, bool keyed) {
            //Keyed doors answer only to the people holding the key; anyone else's would open
            //under them for nothing.
            return on && placedByPlayer && !keyed;
        }
        public static bool InOpenRange(float distance, float range) {
            return distance <= OpenRange(range);
        }
        /// <summary>
        /// Strict: at exactly CloseRange a door is still held open.
        /// </summary>
        public static bool BeyondCloseRange(float distance, float range) {
            return distance > CloseRange(range);
        }
    }
}
