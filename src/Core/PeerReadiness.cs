/*
 * Keeps the latest readiness report per peer actor, time-stamped, and answers whether a peer
 * counts as ready; reports go stale after TimeoutSeconds.
 */
using System.Collections.Generic;
namespace HuntMod.Core {
    public sealed class PeerReadiness {
        public const double TimeoutSeconds = 6;
        private struct Entry { public bool Full, Flow, Loaded; public double At; }
        readonly Dictionary<int, Entry> peers = new Dictionary<int, Entry>();
        public void Clear() { peers.Clear(); }
        public void Observe(int actor, bool full, bool flow, bool loaded, double now) {
            if (actor <= 0 || !Valid(now)) return;
            Entry existing;
            // Reports older than the stored one are dropped, so reordered arrivals cannot roll
            // state back.
            if (peers.TryGetValue(actor, out existing) && now < existing.At) return;
            // At most 256 actors are tracked; new actors beyond that are ignored while known ones
            // still update.
            if (!peers.ContainsKey(actor) && peers.Count >= 256) return;
            peers[actor] = new Entry { Full = full, Flow = flow, Loaded = loaded, At = now };
        }
        public bool IsReady(int actor, bool flowOnly, double now) {
            Entry e;
            // flowOnly picks the Flow flag instead of Full; e.g. a report stamped at 10 keeps the
            // peer ready up to now = 16.
            return Valid(now) && peers.TryGetValue(actor, out e) && now >= e.At && now - e.At <= TimeoutSeconds && e.Loaded && (flowOnly ? e.Flow : e.Full);
        }
        static bool Valid(double now) { return now >= 0 && !double.IsNaN(now) && !double.IsInfinity(now); }
    }
}
