/*
 * Routes the opening of chests and respawn statues through host authority while evolution mode
 * plays. Harmony patches forward the local player's cast start, cancel and finish to Active, which
 * submits commands carrying a token; the finish patches skip the game's own completion. On the
 * master client, Command records an Opening per actor after checking state and range, and marks it
 * finished on a matching open command. Update then fires the open RPC once the cast time has
 * passed. The RPC witness calls Confirm, which reports the opening to the engine and raises the
 * game's opened events. Spawn patches keep ancient chests and statues from spawning items.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime;

// The cast-finished gate is the one shared ordinary/respawn-statue authority;
// witnesses record actual opening after the original method changes state.
[HarmonyPatch(typeof(Luggage), nameof(Luggage.Interact))]
internal static class HuntEvolutionOpenBegin
{ private static void Postfix(Luggage __instance, Character interactor) { if (NativeEvolution.Active != null) NativeEvolution.Active.Begin(__instance, interactor); } }

/// <summary>
/// RespawnChest is passed to Begin as Luggage; Kind later tells it apart as a statue.
/// </summary>
[HarmonyPatch(typeof(RespawnChest), nameof(RespawnChest.Interact))]
internal static class HuntEvolutionStatueBegin
{ private static void Postfix(RespawnChest __instance, Character interactor) { if (NativeEvolution.Active != null) NativeEvolution.Active.Begin(__instance, interactor); } }

[HarmonyPatch(typeof(Luggage), nameof(Luggage.CancelCast))]
internal static class HuntEvolutionOpenCancel
{ private static void Postfix(Luggage __instance, Character interactor) { if (NativeEvolution.Active != null) NativeEvolution.Active.Complete(__instance, interactor, true); } }

/// <summary>
/// Returning false skips the game's completion whenever the runtime runs and Active exists, so the
/// chest opens only when the host commits.
/// </summary>
[HarmonyPatch(typeof(Luggage), "Interact_CastFinished")]
internal static class HuntEvolutionOpenFinish
{ private static bool Prefix(Luggage __instance, Character interactor) {
    if (!HuntPropRuntime.Running || NativeEvolution.Active == null) return true;
    NativeEvolution.Active.Complete(__instance, interactor, false); return false; } }

[HarmonyPatch(typeof(Luggage), "OpenLuggageRPC")]
internal static class HuntEvolutionOpenWitness
{ private static void Postfix(Luggage __instance) { if (NativeEvolution.Active != null) NativeEvolution.Active.Confirm(__instance); } }

[HarmonyPatch(typeof(RespawnChest), "Interact_CastFinished")]
internal static class HuntEvolutionStatueFinish
{ private static bool Prefix(RespawnChest __instance, Character interactor) {
    if (!HuntPropRuntime.Running || NativeEvolution.Active == null) return true;
    NativeEvolution.Active.Complete(__instance, interactor, false); return false; } }

/// <summary>
/// In evolution mode, ancient chests and statues return an empty spawn list; ordinary luggage
/// spawns as usual.
/// </summary>
[HarmonyPatch(typeof(Spawner), "SpawnItems")]
internal static class HuntEvolutionAncientEmpty
{
    private static bool Prefix(Spawner __instance, ref List<PhotonView> __result)
    {
        if (!NativeEvolution.Mode || !(__instance is Luggage box) || NativeEvolution.Kind(box) == null) return true;
        __result = new List<PhotonView>(); return false;
    }
}
/// <summary>
/// Statues spawn items as usual only while the local player is dead or down.
/// </summary>
[HarmonyPatch(typeof(RespawnChest), "SpawnItems")]
internal static class HuntEvolutionStatueEmpty
{
    private static bool Prefix(ref List<PhotonView> __result)
    {
        if (!NativeEvolution.Mode || Character.PlayerIsDeadOrDown()) return true;
        __result = new List<PhotonView>(); return false;
    }
}

internal sealed class NativeEvolution : MonoBehaviour
{
    /// <summary>
    /// Set by Awake and cleared by OnDestroy only if it still points to that instance.
    /// </summary>
    internal static NativeEvolution Active;
    internal static bool Mode { get { return HuntPropRuntime.Running && EvolutionRules.Playing(HuntPropRuntime.State); } }

    internal static EvolutionSource? Kind(Luggage box)
    {
        if (box is RespawnChest) return EvolutionSource.ScoutStatue;
        return box != null && box.name.IndexOf("LuggageAncient", StringComparison.OrdinalIgnoreCase) >= 0
            ? EvolutionSource.AncientChest : (EvolutionSource?)null;
    }

    /// <summary>
    /// Captures the scope at cast start; Scope fails once the actor is gone or the session, term,
    /// run, round, stage, role or revive version has changed.
    /// </summary>
    private sealed class Opening
    {
        internal Guid Session; internal int Term; internal int Run; internal int Round; internal int Stage;
        internal int Actor; internal int View; internal int Revive; internal HuntRole Role;
        internal long Token; internal double Due; internal double Expires; internal bool Finished;
        internal bool Scope(HuntSnapshot s) { HuntPlayer actor = s == null ? null : s.Find(Actor); return actor != null && actor.ReviveVersion == Revive && actor.Role == Role && s.Session == Session && s.AuthorityTerm == Term && s.Run == Run && s.Round == Round && s.Stage == Stage; }
    }

    /// <summary>
    /// One Opening per actor, so a new begin replaces the old one; localTokens and committing are
    /// keyed by the box's view ID.
    /// </summary>
    private readonly Dictionary<int, Opening> openings = new Dictionary<int, Opening>();
    private readonly Dictionary<int, long> localTokens = new Dictionary<int, long>();
    private readonly Dictionary<int, Opening> committing = new Dictionary<int, Opening>();

    private void Awake() { Active = this; }
    private void OnDestroy() { if (Active == this) Active = null; Clear(); }
    private void Clear() { openings.Clear(); localTokens.Clear(); committing.Clear(); }

    /// <summary>
    /// Only a local character starting on a closed box with a positive view ID submits; a token of
    /// 0 or less is not kept.
    /// </summary>
    internal void Begin(Luggage box, Character character)
    {
        if (!HuntPropRuntime.Running || box == null || box.IsOpen || character == null || !character.IsLocal) return;
        PhotonView view = box.GetComponent<PhotonView>();
        if (view == null || view.ViewID <= 0) return;
        long token = HuntApi.Plugin.SubmitEvolution(CommandKind.EvolutionBegin, view.ViewID, 0);
        if (token > 0) localTokens[view.ViewID] = token;
    }

    /// <summary>
    /// The stored token is removed before sending, so a second finish or cancel for the same box
    /// sends nothing.
    /// </summary>
    internal void Complete(Luggage box, Character character, bool cancel)
    {
        if (!HuntPropRuntime.Running || box == null || character == null || !character.IsLocal) return;
        PhotonView view = box.GetComponent<PhotonView>();
        long token;
        if (view == null || !localTokens.TryGetValue(view.ViewID, out token)) return;
        localTokens.Remove(view.ViewID);
        HuntApi.Plugin.SubmitEvolution(cancel ? CommandKind.EvolutionCancel : CommandKind.EvolutionOpen, view.ViewID, token);
    }

    /// <summary>
    /// Re-checks on the host that the actor may still open the box: connected, loaded, on a team,
    /// alive, not warping, owning its character, and within 4.5 units of the box centre.
    /// </summary>
    private static bool Physical(HuntSnapshot s, int actor, int view, out Luggage box, out Character ch)
    {
        box = null; ch = null;
        if (!EvolutionRules.Playing(s) || s.Locked(actor, PhotonNetwork.Time)) return false;
        HuntPlayer hp = s.Find(actor);
        PhotonView pv = PhotonView.Find(view);
        box = pv == null ? null : pv.GetComponent<Luggage>();
        ch = NativeFlowAdapter.Find(actor);
        return hp != null && hp.Connected && hp.Loaded && !hp.PendingRevive && hp.Team != HuntTeam.None && box != null && box.isActiveAndEnabled && !box.IsOpen && ch != null && ch.data != null && !ch.data.dead && !ch.data.fullyPassedOut && !ch.warping && ch.photonView != null && ch.photonView.OwnerActorNr == actor && Vector3.Distance(ch.Center, box.Center()) <= 4.5f;
    }

    /// <summary>
    /// Begin takes the game's own interact time; NaN, infinite, negative or above 120 is rejected.
    /// Example: a cast of 3 at time 100 gives Due 103 and Expires 108. Open and cancel must echo
    /// the begin's Sequence as CastId on the same view.
    /// </summary>
    internal void Command(int actor, HuntCommand command, HuntSnapshot s)
    {
        if (!PhotonNetwork.IsMasterClient || command == null) return; Opening open;
        if (command.Kind == CommandKind.EvolutionCancel)
        { if (openings.TryGetValue(actor, out open) && open.Token == command.CastId && open.View == command.TargetActor) openings.Remove(actor); return; }
        if (command.Kind != CommandKind.EvolutionBegin && command.Kind != CommandKind.EvolutionOpen) return;
        Luggage box; Character ch;
        if (!Physical(s, actor, command.TargetActor, out box, out ch)) return;
        double now = PhotonNetwork.Time;
        if (command.Kind == CommandKind.EvolutionBegin)
        {
            double cast = box.GetInteractTime(ch);
            if (double.IsNaN(cast) || double.IsInfinity(cast) || cast < 0 || cast > 120) return;
            HuntPlayer hp = s.Find(actor);
            openings[actor] = new Opening { Session = s.Session, Term = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage,
                Actor = actor, View = command.TargetActor, Revive = hp.ReviveVersion, Role = hp.Role,
                Token = command.Sequence, Due = now + cast, Expires = now + cast + 5 };
        }
        else if (openings.TryGetValue(actor, out open) && open.Token == command.CastId && open.View == command.TargetActor && open.Scope(s) && now <= open.Expires)
            open.Finished = true;
    }

    /// <summary>
    /// Openings that leave scope, expire or fail Physical are dropped each frame; finished ones are
    /// committed once Due is reached, with 0.001 of tolerance.
    /// </summary>
    private void Update()
    {
        if (!HuntPropRuntime.Running) { Clear(); return; }
        if (!PhotonNetwork.IsMasterClient) return;
        HuntSnapshot state = HuntApi.Plugin.CurrentView; double now = PhotonNetwork.Time;
        foreach (KeyValuePair<int, Opening> item in new List<KeyValuePair<int, Opening>>(openings))
        {
            Opening open = item.Value; Luggage box; Character ch;
            if (!open.Scope(state) || now > open.Expires || !Physical(state, open.Actor, open.View, out box, out ch))
            { openings.Remove(item.Key); continue; }
            if (!open.Finished || now + 0.001 < open.Due) continue;
            openings.Remove(item.Key);
            // The view is put in committing before the RPC, so the witness Postfix can find it if
            // the RPC runs here at once.
            if (committing.ContainsKey(open.View)) continue;
            committing[open.View] = open;
            try
            {
                box.GetComponent<PhotonView>().RPC("OpenLuggageRPC", RpcTarget.All, new object[] { true });
                // If the witness has already confirmed, its entry is gone and this call returns
                // early.
                if (box.IsOpen) Confirm(box);
            }
            catch (Exception exception) { HuntItemLog.Warn("[hunt-evolution] native open failed: " + exception.Message); }
            finally { committing.Remove(open.View); }
        }
    }

    /// <summary>
    /// Removing the committing entry first makes each commit report at most once. Scope is checked
    /// again, and the events fire only if the engine accepts; a null kind is logged as ordinary.
    /// </summary>
    internal void Confirm(Luggage box)
    {
        if (!PhotonNetwork.IsMasterClient || box == null || !box.IsOpen || !HuntPropRuntime.Running) return;
        PhotonView view = box.GetComponent<PhotonView>(); Opening open;
        if (view == null || !committing.TryGetValue(view.ViewID, out open)) return;
        committing.Remove(view.ViewID);
        HuntSnapshot state = HuntApi.Plugin.CurrentView; if (!open.Scope(state)) return;
        EvolutionSource? kind = Kind(box);
        CommandResult result = HuntApi.Plugin.Native(delegate(HuntEngine engine, double now)
        { return engine.EvolutionOpened(engine.HostActor, open.Actor, open.View, kind, state.StageKey, now); });
        if (result.Accepted)
        {
            Character ch = NativeFlowAdapter.Find(open.Actor);
            if (ch != null) GlobalEvents.TriggerLuggageOpened(box, ch);
            if (ch != null && box is RespawnChest) GlobalEvents.TriggerRespawnChestOpened((RespawnChest)box, ch);
            HuntApi.Plugin.Note("[hunt-evolution] opened actor=" + open.Actor + " view=" + open.View + " kind=" + (kind.HasValue ? kind.Value.ToString() : "ordinary"));
        }
    }
}
