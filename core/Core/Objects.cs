/*
 * Two network helpers built on the game's ZDOs and ZNetView RPCs. StableObjectId stores a random
 * token in a ZDO so the object can be found again after reloads. It caches token lookups and falls
 * back to scanning every ZDO. ContainerAccess gets local ownership of a chest: it claims chests
 * that no connected peer holds, and otherwise asks the holding peer by RPC, rate-limited per
 * chest. Answers arrive later and are stored per chest, so callers poll Prepare, AskedFrame and
 * RefusalFor across frames.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CyriBex.Core
{
    // A token for a ZDO that survives reloads, kept in the ZDO's own data.
    public static class StableObjectId
    {
        private const string Key = "cyribex.stable-id.v1";
        private const string AssignRpc = "CyriBex.StableId.Assign";
        /// <summary>
        /// Maps tokens to ZDOs. Entries are checked on use, because a ZDO may have been destroyed
        /// or given a different token.
        /// </summary>
        private static readonly Dictionary<long, ZDO> Known = new Dictionary<long, ZDO>();
        private static readonly System.Random Random = new System.Random();

        // The existing token; one is made when this side owns the ZDO, else 0.
        public static long Ensure(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return 0L;
            long token = zdo.GetLong(Key, 0L);
            // Only the owner writes the token, so a non-owner gets 0 until the owner assigns one.
            if (token == 0L && zdo.IsOwner()) token = Assign(zdo);
            if (token != 0L) Known[token] = zdo;
            return token;
        }

        // Asks the owner's copy of the object to assign a token (through the object's RPC); true = sent.
        public static bool Request(ZDO zdo)
        {
            if (zdo == null || !zdo.IsValid()) return false;
            if (zdo.IsOwner()) return Ensure(zdo) != 0L;
            var view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo)?.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return false;
            // The handler checks again for an existing token on the receiving side, so a repeated
            // request does not replace one.
            view.Register(AssignRpc, sender =>
            {
                var data = view.GetZDO();
                if (data != null && data.IsValid() && data.GetLong(Key, 0L) == 0L) Assign(data);
            });
            view.InvokeRPC(zdo.GetOwner(), AssignRpc);
            return true;
        }

        public static ZDO Resolve(long token)
        {
            if (token == 0L) return null;
            // A cached entry counts only if the ZDO is still valid and still carries this token.
            // Anything else is dropped and the full ZDO scan runs.
            if (Known.TryGetValue(token, out var zdo) && zdo.IsValid() && zdo.GetLong(Key, 0L) == token) return zdo;
            Known.Remove(token);
            zdo = ZDOMan.instance?.GetAllZDOs().FirstOrDefault(z => z.IsValid() && z.GetLong(Key, 0L) == token);
            if (zdo != null) Known[token] = zdo;
            return zdo;
        }

        private static long Assign(ZDO zdo)
        {
            long token;
            // The lock guards shared use of System.Random. Setting the low bit makes every token
            // odd, so a token is never 0, the value that means no token.
            lock (Random) token = (long)(Random.NextDouble() * long.MaxValue) | 1L;
            zdo.Set(Key, token);
            Known[token] = zdo;
            return token;
        }
    }

    public enum HandOverRefusal { None = 0, Busy, NotOpen }

    // Local access to chests, and asking the peer that holds a chest to hand it over.
    // The ask and its answer are RPCs of the chest's view: the holder's copy answers Busy while the
    // chest is open there, NotOpen when it no longer holds the chest, else it hands the ownership over.
    public static class ContainerAccess
    {
        private const string AskRpc = "CyriBex.HandOver.Ask";
        private const string AnswerRpc = "CyriBex.HandOver.Answer";
        private const float AskEvery = 1f;
        /// <summary>
        /// Matched as case-insensitive substrings of ancestor object names.
        /// </summary>
        private static readonly string[] Vehicles = { "Cart", "Karve", "Ship", "Raft" };

        private sealed class AskState
        {
            public int Frame = -1;
            /// <summary>
            /// Negative infinity lets the first ask in Prepare go out at once.
            /// </summary>
            public float Time = float.NegativeInfinity;
            public HandOverRefusal Refusal;
            /// <summary>
            /// The frame of the last answer. RefusalFor compares it with the caller's frame so that
            /// older answers are ignored.
            /// </summary>
            public int RefusalFrame = -1;
        }

        private static readonly Dictionary<ZDOID, AskState> Asks = new Dictionary<ZDOID, AskState>();

        // A chest on a ship or cart moves with it.
        public static bool Stationary(Container chest)
        {
            for (var t = chest.transform.parent; t != null; t = t.parent)
                if (Vehicles.Any(v => t.name.IndexOf(v, StringComparison.OrdinalIgnoreCase) >= 0)) return false;
            return true;
        }

        /// <summary>
        /// True when another peer owns the chest and has it marked as in use.
        /// </summary>
        public static bool OpenElsewhere(Container chest) => Valid(chest) && !chest.m_nview.IsOwner() && chest.m_nview.GetZDO().GetBool(ZDOVars.s_inUse);

        public static bool Inspect(Container chest, bool ownerOrLocalAccess) => ownerOrLocalAccess && Valid(chest);

        public static bool InUse(Container chest) => chest != null && (chest.IsInUse() || Valid(chest) && chest.m_nview.GetZDO().GetBool(ZDOVars.s_inUse));

        // Owned: ready. Held by a connected peer: ask it (at most once a second). Held by nobody here: claim it unless in use.
        public static bool Prepare(Container chest, bool local)
        {
            if (!Valid(chest)) return false;
            var zdo = chest.m_nview.GetZDO();
            if (zdo.IsOwner()) return true;
            if (!local) return false;
            if (Holder(zdo) == null)
            {
                if (InUse(chest)) return false;
                // No connected peer holds the chest, so this peer takes ownership directly.
                zdo.SetOwner(ZDOMan.GetSessionID());
                return true;
            }
            // Asks at most once every AskEvery seconds of unscaled time. Returns false until the
            // holder's hand-over arrives.
            if (Time.unscaledTime - State(zdo.m_uid).Time >= AskEvery) Ask(chest);
            return zdo.IsOwner();
        }

        public static IEnumerable<Container> AskableNear(Vector3 pos, float range)
            => UnityEngine.Object.FindObjectsOfType<Container>()
                .Where(c => CanAsk(c) && Vector3.Distance(c.transform.position, pos) <= range).ToList();

        public static bool CanAsk(Container chest) => Valid(chest) && !chest.m_nview.IsOwner() && Holder(chest.m_nview.GetZDO()) != null;

        /// <summary>
        /// The frame of the last ask, or -1 if there has been none. Callers pass it to RefusalFor
        /// so they see only answers to that ask.
        /// </summary>
        public static int AskedFrame(Container chest) => Valid(chest) && Asks.TryGetValue(chest.m_nview.GetZDO().m_uid, out var state) ? state.Frame : -1;

        public static HandOverRefusal RefusalFor(Container chest, int sinceFrame)
            => Valid(chest) && Asks.TryGetValue(chest.m_nview.GetZDO().m_uid, out var state) && state.RefusalFrame >= sinceFrame
                ? state.Refusal : HandOverRefusal.None;

        public static void RetryStale(Container chest)
        {
            if (!Valid(chest)) return;
            // The stored refusal is cleared first, so a stale answer is not reported again while
            // the new ask is pending.
            State(chest.m_nview.GetZDO().m_uid).Refusal = HandOverRefusal.None;
            if (CanAsk(chest)) Ask(chest);
        }

        public static string RefusalText(string chestName, HandOverRefusal why)
        {
            switch (why)
            {
                case HandOverRefusal.Busy: return Lang.T("core.chest_busy", "{0} is open on another player's game.", chestName);
                case HandOverRefusal.NotOpen: return Lang.T("core.chest_stale", "{0} was not handed over: its contents were out of date.", chestName);
                default: return Lang.T("core.chest_unavailable", "{0} could not be used.", chestName);
            }
        }

        private static bool Valid(Container chest) => chest != null && chest.m_nview != null && chest.m_nview.IsValid();

        // The connected peer that owns the ZDO, if any.
        private static ZNetPeer Holder(ZDO zdo)
        {
            long owner = zdo.GetOwner();
            // An owner of 0, this peer's own id, or no network all mean there is no holder. A peer
            // that is not ready also counts as none.
            if (owner == 0L || owner == ZDOMan.GetSessionID() || ZNet.instance == null) return null;
            var peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == owner);
            return peer != null && peer.IsReady() ? peer : null;
        }

        private static AskState State(ZDOID id)
        {
            if (!Asks.TryGetValue(id, out var state)) Asks[id] = state = new AskState();
            return state;
        }

        private static void Ask(Container chest)
        {
            var view = chest.m_nview;
            // The handlers are registered on this view before the ask goes out. The owner id is
            // sent along so the holder can tell whether it still owns the chest.
            view.Register<long>(AskRpc, (sender, holder) => OnAsk(view, sender, holder));
            view.Register<int>(AnswerRpc, (sender, why) => OnAnswer(view, why));
            var zdo = view.GetZDO();
            var state = State(zdo.m_uid);
            state.Frame = Time.frameCount;
            state.Time = Time.unscaledTime;
            view.InvokeRPC(zdo.GetOwner(), AskRpc, zdo.GetOwner());
        }

        // Runs on the holder's copy of the chest.
        private static void OnAsk(ZNetView view, long sender, long holder)
        {
            var zdo = view.GetZDO();
            // Answers NotOpen when this copy no longer owns the chest under the id that was sent,
            // and Busy when the chest is in use. Otherwise it hands ownership to the asker and
            // then answers None.
            var why = zdo == null || !zdo.IsValid() || zdo.GetOwner() != holder ? HandOverRefusal.NotOpen
                : zdo.GetBool(ZDOVars.s_inUse) ? HandOverRefusal.Busy : HandOverRefusal.None;
            if (why == HandOverRefusal.None) zdo.SetOwner(sender);
            view.InvokeRPC(sender, AnswerRpc, (int)why);
        }

        private static void OnAnswer(ZNetView view, int why)
        {
            var zdo = view.GetZDO();
            if (zdo == null) return;
            var state = State(zdo.m_uid);
            // Even a None answer is stored, together with the frame it arrived on.
            state.Refusal = (HandOverRefusal)why;
            state.RefusalFrame = Time.frameCount;
        }
    }
}
