/*
 * Checks native petrify bookkeeping from both sides, plus the curse ledger. OwnerPetrifySync turns
 * the owner's native petrify readings into reports and tracks what the owner itself wrote, and
 * HuntEngine.ObserveNativePetrify accepts or refuses those reports against its own player state. A
 * baseline report has to come first; later reports on one base version are cumulative; host gains
 * are written back through Plan and ConfirmWrite. OwnedCurseLedger plans a target from two values
 * and records how much of a confirmed write it owns, including writes that land short.
 */
using System;
using HuntMod.Core;
using Xunit;
using static HuntMod.Tests.Core.Match;

namespace HuntMod.Tests.Core;

public class LedgerTests
{
    [Fact]
    public void Owner_sync_baseline_merge_and_write_back()
    {
        var e = Playing(2, 2);
        e.Tick(33);
        var sync = new OwnerPetrifySync();
        var s = e.Snapshot;
        // Plan returns null until a baseline has been reported.
        Assert.Null(sync.Plan(s, 1, 0, false, false));
        var baseline = sync.Report(s, 1, 9);
        Assert.True(baseline.Baseline);
        Assert.True(e.ObserveNativePetrify(H, 1, baseline, 34).Accepted);
        // The same baseline sent twice is refused.
        Assert.Equal("native-status-proof-rejected", e.ObserveNativePetrify(H, 1, baseline, 34).Code);
        s = e.Snapshot;
        Assert.Null(sync.Plan(s, 1, 0, false, false));

        // Two native gains, the second sent before the owner sees the host's answer to the first.
        Assert.Null(sync.Plan(s, 1, 10, false, false));
        Assert.True(e.ObserveNativePetrify(H, 1, sync.Report(s, 1, 9), 34).Accepted);
        // The native value rises to 25 before the host has answered the report for 10.
        Assert.Null(sync.Plan(s, 1, 25, false, false));
        // The merged report runs from 0 to 25, and its largest single gain is 25 - 10 = 15.
        var merged = sync.Report(s, 1, 9);
        Assert.Equal((0, 25, 15), (merged.Before, merged.After, merged.LargestGain));
        Assert.True(e.ObserveNativePetrify(H, 1, merged, 34).Accepted);
        Assert.Equal(25f, e.Of(1).Petrify);

        Assert.True(e.Execute(2, Cmd(e, CommandKind.KnifeHit, 2, target: 1), 35).Accepted);
        s = e.Snapshot;
        // After the knife, the host holds 25 + 40 = 65, so Plan asks the owner to write 65.
        Assert.Equal(65, sync.Plan(s, 1, 25, false, false));
        sync.ConfirmWrite(s, 1, 25, 65, 65);
        // The owned share is 65 - 25 = 40, and CleanupTarget(65) removes it to get back to 25.
        Assert.Equal(40, sync.Contribution);
        Assert.True(sync.Applied(s, 1, 65));
        Assert.Equal(25, sync.CleanupTarget(65));

        Assert.True(e.NativePetrify(H, 1, 35, 35).Accepted);
        s = e.Snapshot;
        // The host's 35 more brings the target to 100; ReviveStarted with the current
        // ReviveVersion then stops further writes.
        Assert.Equal(100, sync.Plan(s, 1, 65, false, false));
        sync.ReviveStarted(s.Find(1).ReviveVersion);
        Assert.Null(sync.Plan(s, 1, 65, false, false));
    }

    [Fact]
    public void Host_petrify_authority()
    {
        var e = Playing(2, 2);
        e.Tick(33);
        long sequence = 0;
        // Uses the player's current epoch and version unless baseVersion is given, and raises the
        // sequence on every call so no report repeats.
        HuntPetrifyReport R(int before, int after, int gain = 0, bool baseline = false, int? baseVersion = null)
        {
            var s = e.Snapshot; var p = s.Find(1);
            return new HuntPetrifyReport { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
                Epoch = p.PetrifyEpoch, BaseVersion = baseVersion ?? p.PetrifyVersion, ViewId = 9, Before = before, After = after,
                Sequence = ++sequence, Baseline = baseline, LargestGain = gain };
        }
        string Send(HuntPetrifyReport r) => e.ObserveNativePetrify(H, 1, r, 34).Code;

        // A gain before any baseline is refused.
        Assert.Equal("native-status-proof-rejected", Send(R(0, 10, 10)));
        // A baseline must report an unchanged value.
        Assert.Equal("native-status-proof-rejected", Send(R(0, 5, baseline: true)));
        Assert.Equal("ok", Send(R(0, 0, baseline: true)));
        Assert.Equal("native-status-proof-rejected", Send(R(0, 0, baseline: true)));
        var stale = R(0, 10, 10); stale.Round = 2;
        Assert.Equal("stale-native-status", Send(stale));
        // Before must match the host's current value, which is 0.
        Assert.Equal("native-status-proof-rejected", Send(R(5, 15, 10)));

        // Reports on one base version are cumulative; a burst needs one gain of 35, not a net of 35.
        int v0 = e.Of(1).PetrifyVersion;
        // A net of 40 whose largest gain is 20 sets petrify without a burst.
        Assert.Equal("ok", Send(R(0, 40, 20)));
        Assert.Equal((40f, 0d), (e.Of(1).Petrify, e.Of(1).PendingBurstAt));
        // On the same base v0 the report is cumulative from 0 to 50, and its single gain of 35
        // schedules the burst at 35.
        Assert.Equal("ok", Send(R(0, 50, 35, baseVersion: v0)));
        Assert.Equal((50f, 35d), (e.Of(1).Petrify, e.Of(1).PendingBurstAt));

        Assert.True(e.EnterSafeCamp(H, 1, 5, false, "r:0", new HuntPosition(1, 0, 0), 34).Accepted);
        int v1 = e.Of(1).PetrifyVersion;
        // Inside the camp, the gain is ignored and petrify stays 50.
        Assert.Equal("ok", Send(R(50, 70, 20)));
        Assert.Equal(50f, e.Of(1).Petrify);
        // A drop is still applied in camp.
        Assert.Equal("ok", Send(R(50, 40, baseVersion: v1)));
        Assert.Equal(40f, e.Of(1).Petrify);

        e.ReturnToLobby(H, 35);
        // Back in the lobby, reports are refused as inactive.
        Assert.Equal("native-status-inactive", Send(R(0, 10, 10)));
    }

    [Fact]
    public void Curse_ledger_owned_share_and_retry()
    {
        var ledger = new OwnedCurseLedger();
        // Confirm before any Plan throws.
        Assert.Throws<InvalidOperationException>(() => ledger.Confirm(0));
        // 20 and 50 plan 70, and confirming 70 records 20 as owned.
        Assert.Equal(70f, ledger.Plan(20, 50));
        ledger.Confirm(70);
        Assert.Equal(20f, ledger.Contribution);
        // A native drop of 10 is taken from the owned share, and the desired total is still met.
        Assert.Equal(60f, ledger.Plan(20, 60));
        ledger.Confirm(60);
        Assert.Equal(10f, ledger.Contribution);
        Assert.Equal(50f, ledger.Plan(0, 60));
        ledger.Confirm(50);
        Assert.Equal(0f, ledger.Contribution);

        var partial = new OwnedCurseLedger();
        // 10 and 95 plan 100 rather than 105.
        Assert.Equal(100f, partial.Plan(10, 95));
        // A write that lands at 97 records only 2 as owned, and the retry that lands at 100
        // records 5.
        partial.Confirm(97);
        Assert.Equal(2f, partial.Contribution);
        Assert.Equal(100f, partial.Plan(10, 97));
        partial.Confirm(100);
        Assert.Equal(5f, partial.Contribution);

        // A second value over 100, or NaN, throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => partial.Plan(5, 101));
        Assert.Throws<ArgumentOutOfRangeException>(() => partial.Plan(float.NaN, 0));
    }
}
