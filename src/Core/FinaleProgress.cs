/*
 * Tracks flare ignitions and uses them to credit whoever summoned the finale. A flare is lit
 * through a two-step exchange. FlareIgnitionLedger.Authorize stores a pending request from the
 * flare's holder and owner, and Complete marks it finished by the same sender. ObserveLit then
 * turns a completed request into a FlareIgnition record once the flare is seen lit. FinaleEvidence
 * captures a recorded ignition together with the stage scope, and later names its actor as igniter
 * when the summon is observed in that same scope. All ledger state is dropped when the session,
 * term, run or round changes.
 */
namespace HuntMod.Core;
using System;
using System.Collections.Generic;
public sealed class FinaleEvidence {
    Guid session; int term, run, round, stage, actor; string stageKey; FlareIgnition ignition;
    static bool Playing(HuntSnapshot s) { return s != null && !s.FlowOnly && (s.Phase == HuntPhase.Active || s.Phase == HuntPhase.HunterDelay); }
    public static FinaleEvidence Capture(HuntSnapshot state, FlareIgnition ignition, bool alreadySummoned) {
        // No evidence is made once the finale is already summoned, so only an ignition seen before
        // the summon can be credited.
        if (ignition == null || !ignition.InRound(state) || !Playing(state) || alreadySummoned) return null;
        var player = state.Find(ignition.Actor); if (player == null || !player.Connected) return null;
        return new FinaleEvidence { session = state.Session, term = state.AuthorityTerm, run = state.Run, round = state.Round, stage = state.Stage, stageKey = state.StageKey, actor = ignition.Actor, ignition = ignition };
    }
    public bool Complete(HuntSnapshot state, bool summoned, out int igniter) {
        igniter = 0;
        if (!summoned || !Playing(state) || state.Session != session || state.AuthorityTerm != term || state.Run != run || state.Round != round || state.Stage != stage || state.StageKey != stageKey) return false;
        // The igniter must still be connected when the summon is confirmed.
        var player = state.Find(actor); if (player == null || !player.Connected || ignition == null || !ignition.InRound(state)) return false;
        igniter = actor; return true;
    }
}
public sealed class HuntFlareSignal {
    public Guid Session, Identity; public int AuthorityTerm, Run, Round, Stage, ViewId; public long Sequence, RequestId; public FlareSignalKind Kind;
    public HuntFlareSignal Clone() { return (HuntFlareSignal)MemberwiseClone(); }
    /// <summary>
    /// A Summit signal must carry an empty identity and every other kind a non-empty one. All
    /// numeric scope fields must be positive.
    /// </summary>
    public bool Valid { get { return Session != Guid.Empty && AuthorityTerm > 0 && Run > 0 && Round > 0 && Stage > 0 && ViewId > 0 && Sequence > 0 && RequestId > 0 && Enum.IsDefined(typeof(FlareSignalKind), Kind) && (Kind == FlareSignalKind.Summit ? Identity == Guid.Empty : Identity != Guid.Empty); } }
    public bool InScope(HuntSnapshot s) { return s != null && Session == s.Session && AuthorityTerm == s.AuthorityTerm && Run == s.Run && Round == s.Round && Stage == s.Stage; }
    /// <summary>
    /// Sequence and Kind are not compared, so a Completed signal matches its Request by scope,
    /// request id, identity and view id.
    /// </summary>
    public bool SameRequest(HuntFlareSignal other) { return other != null && Session == other.Session && AuthorityTerm == other.AuthorityTerm && Run == other.Run && Round == other.Round && Stage == other.Stage && RequestId == other.RequestId && Identity == other.Identity && ViewId == other.ViewId; }
}
public sealed class FlareIgnition {
    public readonly Guid Identity, Session; public readonly int Actor, AuthorityTerm, Run, Round, Stage; public readonly HuntTeam Team;
    internal FlareIgnition(HuntSnapshot s, Guid identity, int actor, HuntTeam team) { Identity = identity; Actor = actor; Team = team; Session = s.Session; AuthorityTerm = s.AuthorityTerm; Run = s.Run; Round = s.Round; Stage = s.Stage; }
    /// <summary>
    /// The snapshot's stage may be later than the ignition stage, but session, term, run and round
    /// must match exactly.
    /// </summary>
    public bool InRound(HuntSnapshot s) { return Identity != Guid.Empty && Actor > 0 && (Team == HuntTeam.Hunters || Team == HuntTeam.Survivors) && s != null && s.Session == Session && s.AuthorityTerm == AuthorityTerm && s.Run == Run && s.Round == Round && s.Stage >= Stage; }
}
public sealed class FlareIgnitionLedger {
    sealed class Pending { internal HuntFlareSignal Signal; internal int Actor; internal HuntTeam Team; internal bool Completed; internal double Until; }
    Guid session; int term, run, round;
    readonly Dictionary<Guid, Pending> pending = new Dictionary<Guid, Pending>();
    readonly Dictionary<Guid, FlareIgnition> records = new Dictionary<Guid, FlareIgnition>();
    readonly Dictionary<int, long> sequences = new Dictionary<int, long>();
    public void Clear() { pending.Clear(); records.Clear(); sequences.Clear(); session = Guid.Empty; term = run = round = 0; }
    static bool Clock(double now) { return !double.IsNaN(now) && !double.IsInfinity(now) && now >= 0; }
    public void Scope(HuntSnapshot s, double now) {
        // Outside an enabled game that is neither in the lobby nor suspended, everything is
        // forgotten.
        if (s == null || s.FlowOnly || !s.Enabled || s.Phase == HuntPhase.Lobby || s.Phase == HuntPhase.Suspended) { Clear(); return; }
        if (session != s.Session || term != s.AuthorityTerm || run != s.Run || round != s.Round) { Clear(); session = s.Session; term = s.AuthorityTerm; run = s.Run; round = s.Round; }
        // Pending requests drop once now passes their Until time or their signal leaves scope, and
        // a non-finite or negative clock drops them all.
        foreach (var id in new List<Guid>(pending.Keys)) if (!pending[id].Signal.InScope(s) || !Clock(now) || now > pending[id].Until) pending.Remove(id);
    }
    public bool Authorize(int sender, HuntFlareSignal signal, HuntSnapshot s, NativeFlareBinding native, double now) {
        // A request's RequestId must equal its own Sequence.
        Scope(s, now); if (!Clock(now) || !CampfireRules.Playing(s) || signal == null || !signal.Valid || !signal.InScope(s) || signal.Kind != FlareSignalKind.Request || signal.RequestId != signal.Sequence) return false;
        long last; if (sequences.TryGetValue(sender, out last) && signal.Sequence <= last) return false;
        // The sequence is stored before the remaining checks, so a request refused below still
        // uses up its number.
        sequences[sender] = signal.Sequence;
        // The native flare must be unlit, match the signal's identity and view, and be held and
        // owned by the sender. An identity already pending or recorded is refused.
        var player = s.Find(sender); if (player == null || !player.Connected || !player.Loaded || player.PendingRevive || player.Team == HuntTeam.None || s.Locked(sender, now) || !native.Valid || native.Active || native.Identity != signal.Identity || native.ViewId != signal.ViewId || native.HolderActor != sender || native.OwnerActor != sender || records.ContainsKey(signal.Identity) || pending.ContainsKey(signal.Identity)) return false;
        // The request stays pending for 10 time units from now.
        pending.Add(signal.Identity, new Pending { Signal = signal.Clone(), Actor = sender, Team = player.Team, Until = now + 10d }); return true;
    }
    public bool Complete(int sender, HuntFlareSignal signal, HuntSnapshot s, double now) {
        Scope(s, now); Pending item;
        // Only the sender of the pending request can complete it, and only once.
        if (!Clock(now) || !CampfireRules.Playing(s) || signal == null || !signal.Valid || !signal.InScope(s) || signal.Kind != FlareSignalKind.Completed || !pending.TryGetValue(signal.Identity, out item) || item.Actor != sender || !item.Signal.SameRequest(signal) || item.Completed) return false;
        long last; if (sequences.TryGetValue(sender, out last) && signal.Sequence <= last) return false;
        sequences[sender] = signal.Sequence; item.Completed = true; return true;
    }
    public List<Guid> PendingIdentities { get { return new List<Guid>(pending.Keys); } }
    public bool ObserveLit(HuntSnapshot s, Guid identity, bool actuallyLit, double now) {
        Scope(s, now); Pending item;
        if (!actuallyLit || !CampfireRules.Playing(s) || !pending.TryGetValue(identity, out item) || !item.Completed) return false;
        // The ignition takes the stage of the snapshot in which the flare is seen lit, not the
        // stage in which it was requested.
        records.Add(identity, new FlareIgnition(s, identity, item.Actor, item.Team)); pending.Remove(identity); return true;
    }
    public FlareIgnition Find(HuntSnapshot s, Guid identity) { FlareIgnition record; return records.TryGetValue(identity, out record) && record.InRound(s) ? record : null; }
}
public static class SummitRules {
    /// <summary>
    /// Only segment 4 counts, under the stage key nativeRun:4.
    /// </summary>
    public static bool SameMap(HuntSnapshot s, string nativeRun, int segment) { return s != null && !string.IsNullOrEmpty(nativeRun) && segment == 4 && s.StageKey == nativeRun + ":" + segment; }
    /// <summary>
    /// Survivors who are already summit-protected are refused.
    /// </summary>
    public static bool CanEnter(HuntSnapshot s, int actor, bool atPeak) { var p = s == null ? null : s.Find(actor); return atPeak && CampfireRules.Playing(s) && p != null && p.Connected && !p.PendingRevive && p.Role == HuntRole.Survivor && !p.SummitProtected; }
}
