/*
 * Decides whether a station may be acted on, either by the local player or, on a dedicated server
 * that owns the station, on behalf of its builder. StationAccessRules holds the pure decisions.
 * StationActor.For picks the authority once and keeps either the player or the builder id. Ward
 * and Chest then answer through that path: the game's own ward check for a player, or for the
 * server, a walk over every enabled ward covering the point, checked against the stored creator
 * id.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CyriBex.Crafting
{
    public static class StationAccessRules
    {
        public enum Authority
        {
            None,
            Player,
            Server
        }

        public static Authority For(bool localPlayer, bool dedicatedServer, bool ownsStation)
        {
            // A local player takes precedence even when the same process is also the owning
            // server.
            if (localPlayer) return Authority.Player;
            return dedicatedServer && ownsStation ? Authority.Server : Authority.None;
        }

        public static bool Admits(long builder, long wardCreator, bool permitted)
        {
            // A builder id of 0 is never admitted, even by a ward whose creator id is also 0.
            return builder != 0 && (wardCreator == builder || permitted);
        }

        public static bool Vouches(
            bool smelter, bool cooks, bool gathers,
            bool feedSmelters, bool cook, bool storeOutput)
        {
            // A smelter qualifies through either feeding or storing output, a cook only through
            // cooking, and a gatherer only through storing output.
            return (smelter && (feedSmelters || storeOutput))
                || (cooks && cook)
                || (gathers && storeOutput);
        }

        public static bool WardAllows(IEnumerable<bool> covering)
        {
            bool any = false;
            foreach (bool admits in covering)
            {
                any = true;
                if (admits) return true;
            }
            // Returns true when no ward covers the point; otherwise one admitting ward is enough,
            // and the scan stops at the first one.
            return !any;
        }
    }

    // Chooses the player or server access path for one station.
    internal struct StationActor
    {
        private Player _player;
        private long _builder;

        internal static bool For(Component station, out StationActor actor)
        {
            actor = default;
            if (station == null) return false;

            var view = station.GetComponent<ZNetView>();
            var player = Player.m_localPlayer;
            var authority = StationAccessRules.For(
                player != null, ZNet.instance != null && ZNet.instance.IsDedicated(),
                view != null && view.IsValid() && view.GetZDO() != null && view.IsOwner());
            if (authority == StationAccessRules.Authority.None) return false;
            if (authority == StationAccessRules.Authority.Player) actor._player = player;
            else actor._builder = view.GetZDO().GetLong(ZDOVars.s_creator, 0L);
            return true;
        }

        internal bool Ward(Vector3 point)
        {
            return _player != null
                ? PrivateArea.CheckAccess(point, 0f, false, false)
                : StationAccessRules.WardAllows(Covering(point, _builder));
        }

        internal bool Chest(Container chest)
        {
            // On the server path, the creator id stands in for a player id.
            return chest.CheckAccess(_player != null ? _player.GetPlayerID() : _builder);
        }

        private static IEnumerable<bool> Covering(Vector3 point, long builder)
        {
            foreach (var area in PrivateArea.m_allAreas)
            {
                // Disabled wards and wards that do not contain the point are skipped and never
                // deny access.
                if (area == null || !area.IsEnabled() || !area.IsInside(point, 0f)) continue;
                yield return StationAccessRules.Admits(
                    builder,
                    area.m_piece != null ? area.m_piece.GetCreator() : 0L,
                    area.IsPermitted(builder));
            }
        }
    }
}
