using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace CyriBex.Crafting
{
    // One station's pending remote asks: each ticket is a request to a linked chest that
    // has not been answered yet. Station patches run every tick, so without this count one
    // station could send many asks before the first answer came back; the ceiling is
    // ChestChargeRules.MayAsk. Tickets clear after a patience window rather than blocking
    // the station forever.
    internal sealed class StationAsks
    {
        const float Patience = 30f;
        /// <summary>
        /// The weak table lets a destroyed station's ledger be collected with it.
        /// </summary>
        static ConditionalWeakTable<Component, StationAsks> _byStation = new ConditionalWeakTable<Component, StationAsks>();
        readonly List<long> _tickets = new List<long>();
        float _until;
        // One ledger per station.
        internal static StationAsks Of(Component station) { return _byStation.GetOrCreateValue(station); }
        // The ledger resets with the runtime.
        internal static void Clear() { _byStation = new ConditionalWeakTable<Component, StationAsks>(); }
        internal void Add(long ticket)
        {
            // Ticket 0 means no ask went out, so it is not counted.
            if (ticket == 0) return;
            _tickets.Add(ticket);
            // Each new ticket pushes the patience window out for all pending tickets.
            _until = Time.unscaledTime + Patience;
        }
        internal bool MayAsk()
        {
            // Thirty seconds with no new ask clears every ticket at once.
            if (_tickets.Count > 0 && Time.unscaledTime > _until) _tickets.Clear();
            for (var i = _tickets.Count - 1; i >= 0; i--)
                if (!ChestLink.Open(_tickets[i])) _tickets.RemoveAt(i);
            return ChestChargeRules.MayAsk(_tickets.Count);
        }
    }
}
