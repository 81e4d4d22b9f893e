/*
 * Appends combat sound cues to each receiving player in a snapshot, keeping only the newest 16,
 * and lets the owning client play each cue once. OwnerCombatSoundTracker remembers the highest
 * sequence already read for one actor within one session, term, run, round, stage and revive
 * version. It starts over whenever any of these changes.
 */
namespace HuntMod.Core;
using System;
using System.Collections.Generic;
public sealed class HuntSoundCue { public long Sequence; public int Stage, ReviveVersion; public double At; public HuntSoundKind Kind; public HuntSoundCue Clone() { return (HuntSoundCue)MemberwiseClone(); } }
public static class CombatSoundRules {
    public const int MaxCues = 16; public const double MaximumAge = 3;
    internal static void Emit(HuntSnapshot state, HuntPlayer receiver, HuntSoundKind kind, double now) {
        receiver.SoundCues.Add(new HuntSoundCue { Sequence = ++receiver.SoundSequence, Stage = state.Stage, ReviveVersion = receiver.ReviveVersion, At = now, Kind = kind });
        while (receiver.SoundCues.Count > MaxCues) receiver.SoundCues.RemoveAt(0);
    }
}
public sealed class OwnerCombatSoundTracker {
    readonly List<HuntSoundCue> pending = new List<HuntSoundCue>(); Guid session; int actor, term, run, round, stage, revive; long consumed;
    public void CancelPending() { pending.Clear(); }
    static bool Audience(HuntPlayer p, HuntSoundKind kind, bool alive) {
        if (kind == HuntSoundKind.HunterKnife) return alive && !p.PendingRevive && p.Team == HuntTeam.Hunters;
        // Knife cues reach living hunters, and petrify explosions reach living survivors. Any
        // other kind reaches survivors, and false hunters waiting to revive.
        return kind == HuntSoundKind.PetrifyExplosion ? (alive && !p.PendingRevive && p.Role == HuntRole.Survivor) : p.Role == HuntRole.Survivor || p.Role == HuntRole.FalseHunter && p.PendingRevive;
    }
    public List<HuntSoundKind> Poll(HuntSnapshot state, int owner, double now, bool alive) {
        var output = new List<HuntSoundKind>(); var player = state == null ? null : state.Find(owner);
        if (!CampfireRules.Playing(state) || player == null || !player.Connected || player.Team == HuntTeam.None || double.IsNaN(now) || double.IsInfinity(now)) { CancelPending(); return output; }
        if (session != state.Session || actor != owner || term != state.AuthorityTerm || run != state.Run || round != state.Round || stage != state.Stage || revive != player.ReviveVersion) {
            CancelPending(); consumed = 0; session = state.Session; actor = owner; term = state.AuthorityTerm; run = state.Run; round = state.Round; stage = state.Stage; revive = player.ReviveVersion;
        }
        foreach (var cue in player.SoundCues) {
            if (cue.Sequence <= consumed) continue; consumed = cue.Sequence;
            // The consumed mark advances even for cues skipped here. So a cue more than 0.1 ahead
            // of now, older than MaximumAge, or not for this audience is never queued later.
            if (cue.Stage != stage || cue.ReviveVersion != revive || cue.At > now + .1d || now - cue.At > CombatSoundRules.MaximumAge || !Audience(player, cue.Kind, alive)) continue;
            pending.Add(cue.Clone());
        }
        for (var i = 0; i < pending.Count;) {
            var cue = pending[i];
            // Queued cues are checked again on every poll, and a petrify explosion is dropped once
            // now reaches BurstUntil.
            if (!Audience(player, cue.Kind, alive) || now - cue.At > CombatSoundRules.MaximumAge || cue.Kind == HuntSoundKind.PetrifyExplosion && now >= player.BurstUntil) { pending.RemoveAt(i); continue; }
            // Cues that are not yet due stay queued for a later poll.
            if (now < cue.At) { i++; continue; }
            output.Add(cue.Kind); pending.RemoveAt(i);
        }
        return output;
    }
}
