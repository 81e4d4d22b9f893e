/*
 * Tracks effects that clients apply and report back. EffectJournal keys each effect by session,
 * actor, effect name and version, and moves a key from pending to complete so it starts at most
 * once per session. EffectReceiptInbox keeps the newest receipt per authenticated actor for the
 * snapshot's scope. Its Ready checks compare the versions a client reported with the versions in
 * the snapshot.
 */
namespace HuntMod.Core;
using System;
using System.Collections.Generic;
public sealed class EffectJournal {
    Guid session; readonly HashSet<string> pending = new HashSet<string>(), complete = new HashSet<string>();
    /// <summary>
    /// Changing session discards every pending and complete key, and keys built for the old session
    /// then fail Current.
    /// </summary>
    public void SetSession(Guid value) { if (value == session) return; session = value; pending.Clear(); complete.Clear(); }
    public string Key(int actor, string effect, int version) { return session.ToString("N") + ":" + actor + ":" + effect + ":" + version; }
    bool Current(string key) { return !string.IsNullOrEmpty(key) && key.StartsWith(session.ToString("N") + ":", StringComparison.Ordinal); }
    /// <summary>
    /// Returns false for a key already pending or complete, so the same effect is not begun twice.
    /// </summary>
    public bool TryBegin(string key) { return Current(key) && !complete.Contains(key) && pending.Add(key); }
    public bool Confirm(string key) { if (!Current(key) || !pending.Remove(key)) return false; complete.Add(key); return true; }
    /// <summary>
    /// Frees a pending key so TryBegin can start it again; a completed key stays complete.
    /// </summary>
    public void RetryAfterFailure(string key) { if (Current(key) && !complete.Contains(key)) pending.Remove(key); }
    public bool IsComplete(string key) { return Current(key) && complete.Contains(key); }
}
public sealed class HuntEffectReceipt {
    public Guid Session; public int AuthorityTerm, Run, Round, Stage; public long Sequence;
    /// <summary>
    /// A value of -1 marks a version that the client is not reporting.
    /// </summary>
    public int InventoryVersion=-1, LoadoutVersion=-1, ReviveVersion=-1, RevivePreparedVersion=-1, ReviveFailedVersion=-1, PetrifyVersion=-1, PetrifyEpoch=-1, PetrifyAmount=-1;
    public HuntEffectReceipt Clone() { return (HuntEffectReceipt)MemberwiseClone(); }
}
public sealed class EffectReceiptInbox {
    readonly Dictionary<int, HuntEffectReceipt> receipts = new Dictionary<int, HuntEffectReceipt>();
    public void Clear() { receipts.Clear(); }
    static bool Scope(HuntEffectReceipt receipt, HuntSnapshot state) { return receipt != null && state != null && receipt.Session == state.Session && receipt.AuthorityTerm == state.AuthorityTerm && receipt.Run == state.Run && receipt.Round == state.Round && receipt.Stage == state.Stage; }
    public bool Accept(int authenticatedActor, HuntEffectReceipt receipt, HuntSnapshot state) {
        if (state == null || !state.Enabled || state.FlowOnly || state.Phase == HuntPhase.Suspended || !Scope(receipt, state)) return false;
        var player = state.Find(authenticatedActor);
        // Every reported version must be -1 or lie between 0 and the player's value in the
        // snapshot. Revive and revive-failed cannot both be reported: ReviveVersion 2 together
        // with ReviveFailedVersion 2 is rejected.
        if (player == null || !player.Connected || receipt.Sequence <= 0 || receipt.InventoryVersion < -1 || receipt.LoadoutVersion < -1 || receipt.ReviveVersion < -1 || receipt.RevivePreparedVersion < -1 || receipt.ReviveFailedVersion < -1
            || receipt.InventoryVersion > player.InventoryResetVersion || receipt.LoadoutVersion > player.LoadoutVersion || receipt.ReviveVersion > player.ReviveVersion || receipt.RevivePreparedVersion > player.ReviveVersion || receipt.ReviveFailedVersion > player.ReviveVersion
            || receipt.ReviveVersion >= 0 && receipt.ReviveFailedVersion >= 0) return false;
        if (receipt.PetrifyVersion < -1 || receipt.PetrifyVersion > player.PetrifyVersion || receipt.PetrifyEpoch < -1 || receipt.PetrifyEpoch > player.PetrifyEpoch || receipt.PetrifyAmount < -1 || receipt.PetrifyAmount > 100) return false;
        // The three petrify fields are reported together or not at all, so one non-negative field
        // alongside a -1 is rejected.
        if (receipt.PetrifyVersion >= 0 || receipt.PetrifyEpoch >= 0 || receipt.PetrifyAmount >= 0) { if (receipt.PetrifyVersion < 0 || receipt.PetrifyEpoch < 0 || receipt.PetrifyAmount < 0) return false; }
        // A stored receipt from an older scope does not block a new one, but within the same scope
        // the sequence must grow.
        HuntEffectReceipt current; if (receipts.TryGetValue(authenticatedActor, out current) && Scope(current, state) && receipt.Sequence <= current.Sequence) return false;
        receipts[authenticatedActor] = receipt.Clone(); return true;
    }
    /// <summary>
    /// A receipt from a different scope reads as absent.
    /// </summary>
    HuntEffectReceipt Read(int actor, HuntSnapshot state) { HuntEffectReceipt receipt; return receipts.TryGetValue(actor, out receipt) && Scope(receipt, state) ? receipt : null; }
    public bool InventoryReady(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && receipt.InventoryVersion == player.InventoryResetVersion; }
    public bool LoadoutReady(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && receipt.LoadoutVersion == player.LoadoutVersion; }
    public bool ReviveReady(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && receipt.ReviveVersion == player.ReviveVersion; }
    public bool RevivePrepared(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && player.PendingRevive && receipt.RevivePreparedVersion == player.ReviveVersion; }
    public bool ReviveFailed(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && player.PendingRevive && receipt.ReviveFailedVersion == player.ReviveVersion; }
    /// <summary>
    /// Epoch and version must match exactly, and the amount is compared with
    /// PetrifyAuthority.NativeAmount of the snapshot's petrify value.
    /// </summary>
    public bool PetrifyReady(int actor, HuntSnapshot state) { var receipt = Read(actor, state); var player = state == null ? null : state.Find(actor); return receipt != null && player != null && player.PetrifyInitialized && receipt.PetrifyEpoch == player.PetrifyEpoch && receipt.PetrifyVersion == player.PetrifyVersion && receipt.PetrifyAmount == PetrifyAuthority.NativeAmount(player.Petrify); }
}
