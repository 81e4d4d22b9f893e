/*
 * Turns per-player petrify reports into accepted petrify deltas. PetrifyAuthority keeps, per actor
 * and epoch, the balances of the last 64 known petrify versions (recorded by Remember) and, per
 * base version used as anchor, how much net gain it has already accepted. A report is checked
 * against its epoch, acknowledged sequence and remembered balance before any delta is computed, so
 * Remember must have stored the base version first.
 */
using System;
using System.Collections.Generic;
namespace HuntMod.Core {
    public sealed class HuntPetrifyReport {
        public Guid Session; public int AuthorityTerm, Run, Round, Stage, Epoch, BaseVersion, ViewId, Before, After, LargestGain; public long Sequence; public bool Baseline;
        public HuntPetrifyReport Clone() { return (HuntPetrifyReport)MemberwiseClone(); }
        public bool InScope(HuntSnapshot state) { return state != null && Session == state.Session && AuthorityTerm == state.AuthorityTerm && Run == state.Run && Round == state.Round && Stage == state.Stage; }
        /// <summary>
        /// Before, After and LargestGain must lie in 0–100, and a baseline report carries no gain.
        /// </summary>
        public bool Valid { get { return Session != Guid.Empty && AuthorityTerm > 0 && Run > 0 && Round > 0 && Stage > 0 && Epoch >= 0 && BaseVersion >= 0 && ViewId > 0 && Sequence > 0 && Before >= 0 && Before <= 100 && After >= 0 && After <= 100 && LargestGain >= 0 && LargestGain <= 100 && (!Baseline || LargestGain == 0); } }
    }
    sealed class PetrifyDecision { internal bool Baseline, Burst; internal int Delta; }
    sealed class PetrifyAuthority {
        sealed class Record { internal int Epoch, AcceptedNet, PositiveLimit, Anchor = -1; internal bool BurstAccepted; internal readonly Dictionary<int, int> Balances = new Dictionary<int, int>(); internal readonly Queue<int> Versions = new Queue<int>(); }
        readonly Dictionary<int, Record> players = new Dictionary<int, Record>();
        /// <summary>
        /// Rounds halves away from zero, then clamps to 0–100, e.g. 42.5 gives 43 and 130 gives
        /// 100.
        /// </summary>
        internal static int NativeAmount(float amount) { return Math.Max(0, Math.Min(100, (int)Math.Round(amount, MidpointRounding.AwayFromZero))); }
        /// <summary>
        /// Reset throws away the actor's record, anchor included, and starts again from the current
        /// version.
        /// </summary>
        internal void Reset(HuntPlayer player) { players[player.Actor] = new Record { Epoch = player.PetrifyEpoch }; Remember(player); }
        internal void Remember(HuntPlayer player) {
            Record record;
            if (!players.TryGetValue(player.Actor, out record) || record.Epoch != player.PetrifyEpoch) { record = new Record { Epoch = player.PetrifyEpoch }; players[player.Actor] = record; }
            if (record.Balances.ContainsKey(player.PetrifyVersion)) return;
            record.Balances.Add(player.PetrifyVersion, NativeAmount(player.Petrify)); record.Versions.Enqueue(player.PetrifyVersion);
            while (record.Versions.Count > 64) record.Balances.Remove(record.Versions.Dequeue());
        }
        internal PetrifyDecision Observe(HuntPlayer p, HuntPetrifyReport report, bool protectedNow) {
            // The sequence must be newer than the last one acknowledged for this player.
            if (report == null || !report.Valid || report.Epoch != p.PetrifyEpoch || report.Sequence <= p.PetrifyNativeAck) return null;
            // A baseline is accepted only before initialisation, outside pending revival, against
            // the current version and with no change.
            if (report.Baseline) return p.PetrifyInitialized || p.PendingRevive || report.BaseVersion != p.PetrifyVersion || report.Before != report.After ? null : new PetrifyDecision { Baseline = true };
            if (!p.PetrifyInitialized) return null;
            Record record; int before;
            // The report's Before must equal the balance remembered for its base version.
            if (!players.TryGetValue(p.Actor, out record) || record.Epoch != p.PetrifyEpoch || !record.Balances.TryGetValue(report.BaseVersion, out before) || before != report.Before) return null;
            if (report.BaseVersion < record.Anchor) return null;
            int net = report.After - report.Before;
            // Moving to a new base version resets the running totals; unprotected, the limit
            // starts at the first net gain.
            if (report.BaseVersion != record.Anchor) { record.Anchor = report.BaseVersion; record.AcceptedNet = 0; record.BurstAccepted = false; record.PositiveLimit = protectedNow ? 0 : Math.Max(0, net); }
            if (!protectedNow) record.PositiveLimit = Math.Max(record.PositiveLimit, net);
            int limited = Math.Min(net, record.PositiveLimit);
            // Trace: unprotected net 10 gives limit 10 and delta 10; a protected report with net
            // 20 is held at 10, delta 0; a protected net 4 gives delta -6, so decreases pass while
            // protected but increases stop at what was already accepted.
            if (protectedNow && limited > record.AcceptedNet) limited = record.AcceptedNet;
            int delta = limited - record.AcceptedNet; record.AcceptedNet = limited;
            // A burst can be flagged at most once per anchor and only for a positive unprotected
            // delta.
            bool burst = !p.PendingRevive && delta > 0 && !protectedNow && !record.BurstAccepted && report.LargestGain >= HuntRules.BurstPetrifyThreshold;
            if (burst) record.BurstAccepted = true;
            // During pending revival the record still advances but the decision carries a zero
            // delta.
            return new PetrifyDecision { Delta = p.PendingRevive ? 0 : delta, Burst = burst };
        }
    }
}
