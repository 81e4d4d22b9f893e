/*
 * Connects the hunt mode's rule state to the native game objects. One adapter reads characters,
 * run state and map state through reflection and public members, and answers load, position and
 * combat queries. On the master client it polls the native run lifecycle to start expeditions,
 * advance stages, return to the lobby, report native deaths and sample positions for proximity
 * auras. While the snapshot locks the local player, ApplyLocalState records an anchor and the
 * player's rigidbodies, and Harmony postfixes clear sampled input, veto movement and pull the body
 * back to the anchor after each physics step. Readiness is gated on reflected fields, installed
 * patches, RPC signatures, item registrations and UI components, and separate classes apply pill
 * effects and reconcile the local curse status through a ledger.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime;

/// <summary>
/// The constructor stores the newest instance in Active, and the static Harmony hooks reach the
/// adapter only through that field.
/// </summary>
internal sealed class NativeFlowAdapter : IHuntGameAdapter, IHuntTraceWorld, IKnifeCombatWorld, INativeCombatProtectionWorld
{
    /// <summary>
    /// These lookups target private or compiler-generated backing fields. If any lookup returns
    /// null, FlowReady stays false, so every path that calls GetValue on them is gated off first.
    /// </summary>
    private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    private static readonly FieldInfo RefsInitialized = typeof(Character).GetField("_refsInitialized", Flags);
    private static readonly FieldInfo Warping = typeof(Character).GetField("<warping>k__BackingField", Flags);
    private static readonly FieldInfo RunStarted = typeof(RunManager).GetField("runStarted", Flags);
    private static readonly FieldInfo MapReady = typeof(MapHandler).GetField("hasFinishedStartRoutine", Flags);
    private static readonly FieldInfo Invincible = typeof(CharacterData).GetField("isInvincible", Flags);
    internal static NativeFlowAdapter Active;
    internal readonly NativeCombat Combat;
    internal readonly NativeEquipment Equipment = new();
    internal readonly NativeRevival Revival = new();
    internal readonly NativeOwnedStatus Status = new();
    internal readonly NativeCamp Camps = new();
    internal readonly NativeFinaleTracker Finale = new();
    private readonly NativeOwnedCurse curse = new();
    /// <summary>
    /// Pin state: anchor is the world-space centre captured when pinning starts, and rigids holds
    /// the character's rigidbodies captured at that same moment.
    /// </summary>
    private Character local; private Rigidbody[] rigids; private bool locked, pinned; private Vector3 anchor; private double nextObservation; private string pinStage = "";
    /// <summary>
    /// nextCapability is compared against Unity unscaled time, while nextEquipment, nextObservation
    /// and nextProximitySample are compared against the caller's now or Photon network time.
    /// </summary>
    private string nativeRun = "", nativeStage = ""; private bool stageReady, airport; private double nextEquipment, nextProximitySample; private float nextCapability; private string missing = "等待原生能力检查";
    private string lastLifecycleGate = "";

    public NativeFlowAdapter()
    {
        Combat = new NativeCombat(Equipment);
        Active = this;
    }

    /// <summary>
    /// Throttled to one evaluation per 0.5 s of unscaled time, and between evaluations Ready and
    /// MissingFeatures return the cached text. An empty string means every requirement is present,
    /// and an exception is turned into a waiting message instead of being propagated.
    /// </summary>
    private void CheckCapabilities()
    {
        if (Time.unscaledTime < nextCapability) return;
        nextCapability = Time.unscaledTime + 0.5f;
        try { missing = NativeFullModeBindings.Missing(FlowReady); }
        catch (Exception error) { missing = "等待原生资源初始化：" + error.Message; }
    }
    public bool Ready { get { CheckCapabilities(); return missing.Length == 0; } }
    /// <summary>
    /// Unlike Ready, this check is not throttled: it needs all reflected fields, the installed
    /// patches and the GUI window bindings.
    /// </summary>
    public bool FlowReady { get { return RefsInitialized != null && Warping != null && RunStarted != null && MapReady != null && Invincible != null && NativeFlowHooks.Installed && HuntVoteInputWindow.BindingsReady; } }
    public string MissingFeatures { get { CheckCapabilities(); return missing; } }

    /// <summary>
    /// Counts an actor as loaded only after ObserveLifecycle has seen a ready stage. In full mode
    /// (enabled, not flow-only, run above zero) it also requires that the snapshot's stage key
    /// equals the observed native stage and that NativeCamp.Revealed accepts the current segment.
    /// Any reflection failure counts as not loaded.
    /// </summary>
    public bool IsLoaded(int actor)
    {
        if (!FlowReady || !stageReady) return false;
        HuntSnapshot current = HuntApi.Plugin == null ? null : HuntApi.Plugin.CurrentView;
        if (current != null && current.Enabled && !current.FlowOnly && current.Run > 0 && (current.StageKey != nativeStage || MapHandler.Instance == null || !NativeCamp.Revealed((int)MapHandler.Instance.GetCurrentSegment())))
            return false;
        Character ch = Find(actor);
        try { return ch != null && ch.data != null && ch.refs != null && ch.input != null && (bool)RefsInitialized.GetValue(ch) && !(bool)Warping.GetValue(ch) && Finite(ch.Center); }
        catch { return false; }
    }
    /// <summary>
    /// Linear scan that returns the first character whose Photon view is owned by the actor. An
    /// actor number of zero or below always yields null.
    /// </summary>
    internal static Character Find(int actor)
    {
        if (actor <= 0 || Character.AllCharacters == null) return null;
        foreach (Character ch in Character.AllCharacters)
            if (ch != null && ch.photonView != null && ch.photonView.OwnerActorNr == actor) return ch;
        return null;
    }
    private static bool Finite(Vector3 position) { return new HuntPosition(position.x, position.y, position.z).IsFinite; }
    /// <summary>
    /// For a dead character the position comes from LastLivingPosition, not from where the body
    /// currently lies. The method returns false when the character is missing or any coordinate is
    /// non-finite.
    /// </summary>
    public bool TryGetPosition(int actor, out HuntPosition position)
    {
        Character ch = Find(actor); position = default;
        try {
            if (ch == null || ch.data == null) return false;
            Vector3 source = ch.data.dead ? ch.LastLivingPosition : ch.Center;
            position = new HuntPosition(source.x, source.y, source.z);
            return position.IsFinite;
        }
        catch { return false; }
    }

    /// <summary>
    /// A stricter form of TryGetPosition used for tracing. It answers only on the master client
    /// with a fresh, ready plugin, and only for living, non-warping characters. View ownership is
    /// checked again after Find.
    /// </summary>
    public bool TryGetTracePosition(int actor, out HuntPosition position)
    {
        position = default;
        HuntPlugin plugin = HuntApi.Plugin;
        if (!PhotonNetwork.IsMasterClient || plugin == null || !plugin.isActiveAndEnabled || !plugin.Fresh || !plugin.AdapterReady || !IsLoaded(actor)) return false;
        Character ch = Find(actor);
        try {
            if (ch == null || ch.data == null || ch.data.dead || ch.warping || ch.photonView == null || ch.photonView.OwnerActorNr != actor) return false;
            Vector3 source = ch.Center;
            position = new HuntPosition(source.x, source.y, source.z);
            return position.IsFinite;
        }
        catch { return false; }
    }

    public bool ValidateAttack(int attacker, int target, HuntWeapon weapon, out string reason) { return Combat.ValidateAttack(attacker, target, weapon, out reason); }
    public bool ValidateKnifeSwing(int attacker, out int target, out string reason) { return Combat.ValidateKnifeSwing(attacker, out target, out reason); }
    /// <summary>
    /// Reads the private isInvincible flag on CharacterData. Dead or warping characters are always
    /// reported as not invincible.
    /// </summary>
    public bool NativeInvincible(int actor) { Character ch = Find(actor); return Invincible != null && ch != null && ch.data != null && !ch.data.dead && !ch.warping && (bool)Invincible.GetValue(ch.data); }

    /// <summary>
    /// reportedTarget is not forwarded: Combat decides the actual target from the attacker alone.
    /// </summary>
    public bool ValidateDartShot(int attacker, int reportedTarget, out int actualTarget, out string reason) { return Combat.ValidateDartShot(attacker, out actualTarget, out reason); }

    /// <summary>
    /// Runs each update for the local player. When the local character changes, the old pin is
    /// dropped before the new character is tracked, so stale rigidbodies are never moved.
    /// </summary>
    public void ApplyLocalState(HuntSnapshot snapshot, int actor, double now, EffectJournal journal)
    {
        Character ch = Character.localCharacter;
        if (ch != local) { RestoreLocalState(); local = ch; }
        if (!snapshot.FlowOnly) Status.Apply(snapshot, actor, journal);
        // A new stage key forces a fresh anchor, so a player locked across a stage change is not
        // pulled back to the old stage's position.
        if (pinStage != snapshot.StageKey) { pinned = false; pinStage = snapshot.StageKey; }
        locked = ch != null && ch.IsLocal && IsLoaded(actor) && snapshot.Locked(actor, now);
        if (!locked) { pinned = false; rigids = null; return; }
        HuntPlayer self = snapshot.Find(actor);
        // Dead players or players waiting for revive are released from the pin, even though locked
        // may still be true.
        if (ch.data.dead || (self != null && self.PendingRevive)) { pinned = false; rigids = null; return; }
        // The anchor is captured only while grounded. Until then the player stays locked but
        // unpinned, and only the input and movement hooks hold them.
        if (!pinned && IsLoaded(actor) && ch.data.isGrounded) { anchor = ch.Center; rigids = ch.GetComponentsInChildren<Rigidbody>(true); pinned = true; }
    }
    public void RestoreLocalState() { locked = false; pinned = false; rigids = null; local = null; pinStage = ""; Combat.RestoreLocal(); Status.Restore(); }
    /// <summary>
    /// Clears every subsystem and timer. Setting nextCapability to zero and restoring the waiting
    /// message makes the next Ready call run a full check again.
    /// </summary>
    internal void ResetSession()
    {
        RestoreLocalState(); curse.Clear(); Equipment.Reset(); Revival.Clear(); Combat.Clear(); Camps.Reset(); Finale.Reset();
        nextObservation = nextEquipment = nextProximitySample = 0;
        nativeRun = nativeStage = ""; stageReady = airport = false; nextCapability = 0; missing = "等待原生能力检查";
        lastLifecycleGate = "";
    }
    /// <summary>
    /// Combat, finale and curse run on every call. The revival and equipment host and local steps
    /// run at most every 0.2 s of now, and not at all when equipment has no bindings and the mode
    /// is disabled or flow-only. A local receipt is then completed by revival and status.
    /// </summary>
    internal HuntEffectReceipt StepEquipment(HuntSnapshot state, int actor, EffectReceiptInbox receipts, EffectJournal journal, double now)
    {
        Combat.Tick(state);
        Finale.Tick(state, now);
        curse.Step(state, actor);
        if (state == null || (!Equipment.HasBindings && (!state.Enabled || state.FlowOnly))) return null;
        if (now < nextEquipment) return null;
        nextEquipment = now + 0.2;
        Revival.HostStep(state, receipts, journal, IsLoaded);
        Equipment.HostStep(state, receipts, journal, now, IsLoaded);
        HuntEffectReceipt receipt = Equipment.LocalStep(state, actor, IsLoaded(actor));
        if (receipt != null) { Revival.LocalStep(state, actor, receipt); Status.FillReceipt(state, actor, receipt); }
        return receipt;
    }

    /// <summary>
    /// The reflected Warping read cannot hit a null FieldInfo: locked is set only when IsLoaded
    /// passed, and IsLoaded requires FlowReady.
    /// </summary>
    internal bool Blocks(Character ch) { return locked && stageReady && ch != null && ch == local && ch.IsLocal && !(bool)Warping.GetValue(ch) && HuntApi.Plugin != null && HuntApi.Plugin.Fresh && HuntApi.Plugin.isActiveAndEnabled; }
    /// <summary>
    /// Moves every pinned body by the offset from the current centre to the anchor and zeroes its
    /// velocities. For example, anchor (0,10,0) and centre (0.3,10,-0.1) give a translation of
    /// (-0.3,0,0.1). A non-finite offset drops the whole lock state.
    /// </summary>
    internal void FixedPin(Character ch)
    {
        if (!Blocks(ch) || !pinned || rigids == null) return;
        Vector3 translation = anchor - ch.Center;
        if (!Finite(translation)) { RestoreLocalState(); return; }
        foreach (Rigidbody rb in rigids)
        {
            // Kinematic bodies and bodies that no longer sit under this character are left
            // untouched.
            if (rb == null || rb.isKinematic || rb.GetComponentInParent<Character>() != ch) continue;
            rb.position += translation; rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>
    /// Polled at most every 0.2 s of Photon time. stageReady and airport are recomputed from
    /// scratch on each poll, so a stage that stops being valid is noticed on the next poll.
    /// </summary>
    internal void ObserveLifecycle()
    {
        if (!FlowReady) return;
        double now = PhotonNetwork.Time;
        if (now < nextObservation) return;
        nextObservation = now + 0.2;
        stageReady = false; airport = false;
        RunManager run = RunManager.Instance;
        MapHandler map = MapHandler.Instance;
        if (run != null && map != null && (bool)RunStarted.GetValue(run) && (bool)MapReady.GetValue(map) && run.RunId != Guid.Empty)
        {
            int segment = (int)map.GetCurrentSegment();
            // Only segments 0 through 5 are accepted. The stage key is the run GUID in "N" format,
            // a colon and the segment number, so segment 3 gives "<guid>:3".
            if (segment >= 0 && segment <= 5) { nativeRun = run.RunId.ToString("N"); nativeStage = nativeRun + ":" + segment; stageReady = true; }
        }
        // The check-in kiosk search runs only when no stage is ready.
        if (!stageReady)
            airport = UnityEngine.Object.FindAnyObjectByType<AirportCheckInKiosk>() != null;
        if (!PhotonNetwork.IsMasterClient || HuntApi.Plugin == null) return;
        HuntSnapshot state = HuntApi.Plugin.CurrentView;
        if (state != null && state.Enabled)
        {
            // The gate string names the first failing condition, in the same order as the
            // readiness test above. It is logged only when it differs from the last one, so a
            // state that persists produces a single line.
            string gate = state.Phase + ":" + (stageReady ? "ready" : run == null ? "run-missing" : map == null ? "map-missing" : !(bool)RunStarted.GetValue(run) ? "run-not-started" : !(bool)MapReady.GetValue(map) ? "map-loading" : run.RunId == Guid.Empty ? "run-id-empty" : "segment-unsupported") + ":" + nativeStage + ":" + HuntApi.Plugin.AdapterReady;
            if (gate != lastLifecycleGate)
            {
                lastLifecycleGate = gate;
                HuntApi.Plugin.Note("[hunt-flow] lifecycle " + gate);
            }
        }
        FlowTransition transition = FlowLifecycle.Decide(state, airport, stageReady, nativeRun, nativeStage);
        // AdvanceStage is acted on only in flow-only mode, and a restart is a lobby return
        // immediately followed by a new expedition on the observed stage.
        if (transition == FlowTransition.BeginExpedition) HuntApi.HostBeginExpedition(nativeStage);
        else if (transition == FlowTransition.AdvanceStage && state.FlowOnly) HuntApi.HostAdvanceStage(state.StageKey, nativeStage);
        else if (transition == FlowTransition.ReturnToLobby) HuntApi.HostReturnToLobby();
        else if (transition == FlowTransition.RestartExpedition) { HuntApi.HostReturnToLobby(); HuntApi.HostBeginExpedition(nativeStage); }
        // The view is read again because the host calls above may have replaced the snapshot.
        state = HuntApi.Plugin.CurrentView;
        if (state == null || state.FlowOnly || !state.Enabled) return;
        // map is non-null here because stageReady can only be set when MapHandler.Instance was
        // present.
        if (stageReady) Camps.Step(state, nativeRun, (int)map.GetCurrentSegment(), now);
        foreach (HuntPlayer player in state.Players)
        {
            Character ch = Find(player.Actor);
            // Reports each team player whose native body is dead and who is not already pending
            // revive.
            if (ch != null && ch.data != null && ch.data.dead && player.Team != HuntTeam.None && !player.PendingRevive) HuntApi.HostNativeDeath(player.Actor);
        }
        if (now >= nextProximitySample)
        {
            nextProximitySample = now + HuntRules.ProximityAuraIntervalSeconds;
            List<HuntAuraObservation> observations = new();
            state = HuntApi.Plugin.CurrentView;
            if (state != null && state.Phase == HuntPhase.Active && stageReady)
            {
                foreach (HuntPlayer player in state.Players)
                {
                    if (!player.Connected || !player.Loaded || player.PendingRevive || player.Team == HuntTeam.None || !IsLoaded(player.Actor)) continue;
                    Character ch = Find(player.Actor);
                    if (ch == null || ch.data == null || ch.data.dead || ch.warping || ch.photonView == null || ch.photonView.OwnerActorNr != player.Actor) continue;
                    Vector3 source = ch.Center;
                    HuntPosition position = new(source.x, source.y, source.z);
                    if (position.IsFinite) observations.Add(new HuntAuraObservation(player.Actor, position));
                }
            }
            // The refresh is sent even when the list is empty, for example outside the Active
            // phase or before the stage is ready.
            HuntApi.HostRefreshProximityAuras(observations);
        }
    }
}

internal static class NativeFlowHooks
{
    internal static bool Installed;
    /// <summary>
    /// Safe to call repeatedly. If patching throws, every patch applied so far under this Harmony
    /// id is removed, Installed stays false and the exception is rethrown.
    /// </summary>
    internal static void Install()
    {
        if (Installed) return;
        Harmony harmony = new Harmony("local.peak.huntmod.native");
        try { harmony.PatchAll(typeof(NativeFlowHooks).Assembly); Installed = true; }
        catch { harmony.UnpatchSelf(); throw; }
    }
    internal static bool Locked(Character ch) { return NativeFlowAdapter.Active != null && NativeFlowAdapter.Active.Blocks(ch); }
}

[HarmonyPatch(typeof(CharacterInput), "Sample")]
internal static class HuntInputLock
{
    /// <summary>
    /// Runs after native input sampling. It clears every button, axis and world-movement value for
    /// the local character while the player is locked or the flow UI is capturing input. Input of
    /// other characters is left alone.
    /// </summary>
    private static void Postfix(CharacterInput __instance)
    {
        Character ch = Character.localCharacter;
        bool captureOnly = HuntFlowUi.CapturingInput && HuntApi.Plugin != null && HuntApi.Plugin.isActiveAndEnabled;
        if (ch == null || ch.input != __instance || !(NativeFlowHooks.Locked(ch) || captureOnly)) return;
        __instance.movementInput = Vector2.zero;
        __instance.jumpIsPressed = false; __instance.jumpWasPressed = false;
        __instance.sprintIsPressed = false; __instance.sprintWasPressed = false;
        __instance.sprintToggleIsPressed = false; __instance.sprintToggleWasPressed = false;
        __instance.usePrimaryIsPressed = __instance.usePrimaryWasPressed = __instance.usePrimaryWasReleased = false;
        __instance.useSecondaryIsPressed = __instance.useSecondaryWasPressed = __instance.useSecondaryWasReleased = false;
        __instance.interactIsPressed = __instance.interactWasPressed = __instance.interactWasReleased = false;
        __instance.dropIsPressed = __instance.dropWasPressed = __instance.dropWasReleased = false;
        __instance.crouchIsPressed = __instance.crouchWasPressed = __instance.crouchToggleWasPressed = false;
        __instance.scrollInput = 0f;
        __instance.scrollBackwardIsPressed = __instance.scrollBackwardWasPressed = false;
        __instance.scrollForwardIsPressed = __instance.scrollForwardWasPressed = false;
        __instance.selectSlotForwardWasPressed = __instance.selectSlotBackwardWasPressed = false;
        __instance.unselectSlotWasPressed = __instance.selectBackpackWasPressed = false;
        if (ch.data != null) { ch.data.worldMovementInput = Vector3.zero; ch.data.worldMovementInput_Grounded = Vector3.zero; ch.data.worldMovementInput_Lerp = Vector3.zero; }
    }
}

[HarmonyPatch(typeof(Character), "CheckMovement")]
internal static class HuntMovementLock { private static void Postfix(Character __instance, ref bool __result) { if (__result && NativeFlowHooks.Locked(__instance)) __result = false; } }

[HarmonyPatch(typeof(CharacterMovement), "FixedUpdate")]
internal static class HuntPin
{
    /// <summary>
    /// Reapplies the pin after each native movement physics step, so native movement cannot shift
    /// the anchored body.
    /// </summary>
    private static void Postfix(CharacterMovement __instance)
    {
        Character ch = __instance.GetComponentInParent<Character>();
        if (NativeFlowHooks.Locked(ch)) NativeFlowAdapter.Active.FixedPin(ch);
    }
}

/// <summary>
/// The native cursor state is copied into HuntFlowUi before any override. While the flow UI
/// captures input, both private backing fields are forced true so the native GUI behaves as if a
/// blocking, cursor-showing window were open.
/// </summary>
[HarmonyPatch(typeof(GUIManager), "UpdateWindowStatus")]
internal static class HuntVoteInputWindow
{
    private static readonly BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic;
    private static readonly FieldInfo Blocking = typeof(GUIManager).GetField("<windowBlockingInput>k__BackingField", Flags);
    private static readonly FieldInfo Showing = typeof(GUIManager).GetField("<windowShowingCursor>k__BackingField", Flags);
    internal static bool BindingsReady { get { return Blocking != null && Showing != null; } }
    private static void Postfix(GUIManager __instance)
    {
        HuntFlowUi.NativeWindowShowsCursor = __instance.windowShowingCursor;
        if (!HuntFlowUi.CapturingInput) return;
        if (Blocking != null) Blocking.SetValue(__instance, true);
        if (Showing != null) Showing.SetValue(__instance, true);
    }
}

internal static class NativeFullModeBindings
{
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
    /// <summary>
    /// Returns the message for the first unmet requirement in a fixed order, starting with flow
    /// readiness and ending with UI components and font. An empty string means every requirement is
    /// met.
    /// </summary>
    internal static string Missing(bool flowReady)
    {
        if (!flowReady) return "原生流程或补丁未就绪";
        if (InventoryRpc == null) return "原生物品栏同步接口缺失";
        if (ReviveRpc == null) return "原生复活接口缺失";
        if (DartRpc == null) return "原生吹箭反馈接口缺失";
        if (!NativeWeaponInventory.DefinitionsReady()) return "等待猎刀和猎人吹箭筒注册";
        if (!NativePropBindings.Ready) return "道具原生接口未就绪";
        if (!HuntPropDefinitions.Ready) return "等待负面球、岩钉和药丸注册";
        if (!SpecialNative.Ready) return "大炮或传送原生接口未就绪";
        if (!HuntSpecialDefinitions.Ready) return "等待意大利炮和回归性原理注册";
        HuntPlugin plugin = HuntApi.Plugin;
        if (plugin == null || plugin.GetComponent<HuntFlowUi>() == null || plugin.GetComponent<HuntResultPanel>() == null || plugin.GetComponent<HuntCombatHud>() == null || plugin.GetComponent<HuntIdentityLabels>() == null || plugin.GetComponent<HuntTraceHud>() == null || plugin.GetComponent<NativeEvolution>() == null || plugin.GetComponent<HuntEvolutionUi>() == null || !HuntEvolutionUi.ArtReady || HuntUiFont.Resolve() == null) return "模式界面或字体未就绪";
        return "";
    }
    /// <summary>
    /// Accepts a method only if it has exactly these parameter types, a void return and the PunRPC
    /// attribute. Any other signature yields null, so Missing reports the interface as absent.
    /// </summary>
    private static MethodInfo Rpc(Type type, string name, Type[] parameters)
    {
        MethodInfo info = type.GetMethod(name, Flags, null, parameters, null);
        return info != null && info.ReturnType == typeof(void) &&
            info.IsDefined(typeof(PunRPC), true) ? info : null;
    }
    private static readonly MethodInfo InventoryRpc = Rpc(typeof(Player), "SyncInventoryRPC",
        new[] { typeof(byte[]), typeof(bool) });
    private static readonly MethodInfo ReviveRpc = Rpc(typeof(Character), "RPCA_ReviveAtPosition",
        new[] { typeof(Vector3), typeof(bool), typeof(int) });
    private static readonly MethodInfo DartRpc = Rpc(typeof(Action_RaycastDart), "RPC_DartImpact",
        new[] { typeof(int), typeof(Vector3), typeof(Vector3) });
}

/// <summary>Applies the recovery-pill or stone-pill effect to the local eater.</summary>
internal sealed class NativeMedicineEffects
{
    private readonly PropUseJournal used = new();
    /// <summary>
    /// A pill counts as eaten only when every check passes. used.Take comes last in the condition,
    /// so a pill rejected for another reason is not marked as used. Stone pills lower petrification
    /// by 20, floored at zero. Recovery pills lower injury and hunger by 0.30 and poison, spores,
    /// cold and heat by 0.35, each floored at zero (poison 0.2 becomes 0), and add 0.30 stamina.
    /// </summary>
    internal bool Apply(HuntSnapshot state, Guid identity, HuntPropKind kind, Character eater)
    {
        if (!CampfireRules.Playing(state) || (kind != HuntPropKind.RecoveryPill && kind != HuntPropKind.StonePill) || eater == null || eater != Character.localCharacter || !eater.IsLocal || eater.photonView == null || eater.data == null ||
            eater.data.dead || eater.warping || eater.refs == null || eater.refs.afflictions == null) return false;
        HuntPlayer player = state.Find(eater.photonView.OwnerActorNr);
        if (player == null || !player.Connected || player.PendingRevive || player.Team == HuntTeam.None || !used.Take(state, identity)) return false;
        if (kind == HuntPropKind.StonePill) eater.data.SetPetrify(Math.Max(0, eater.data.petrifyAmount - 20));
        else
        {
            CharacterAfflictions afflictions = eater.refs.afflictions;
            CharacterAfflictions.STATUSTYPE[] original = { CharacterAfflictions.STATUSTYPE.Injury, CharacterAfflictions.STATUSTYPE.Hunger };
            foreach (CharacterAfflictions.STATUSTYPE status in original) afflictions.SetStatus(status, Math.Max(0f, afflictions.GetCurrentStatus(status) - 0.30f), false);
            CharacterAfflictions.STATUSTYPE[] extra = { CharacterAfflictions.STATUSTYPE.Poison, CharacterAfflictions.STATUSTYPE.Spores, CharacterAfflictions.STATUSTYPE.Cold, CharacterAfflictions.STATUSTYPE.Hot };
            foreach (CharacterAfflictions.STATUSTYPE status in extra) afflictions.SetStatus(status, Math.Max(0f, afflictions.GetCurrentStatus(status) - 0.35f), false);
            eater.AddExtraStamina(0.30f);
        }
        eater.refs.afflictions.ForcePushStatus(1f);
        return true;
    }
}

/// <summary>
/// Keeps the native curse status of the local character in step with the snapshot's death curse
/// total. The ledger tracks how much of that status this class contributed.
/// </summary>
internal sealed class NativeOwnedCurse
{
    private Character owner;
    private OwnedCurseLedger ledger = new();

    /// <summary>
    /// When the local character changes, the previous owner's contribution is removed first and a
    /// new ledger is started. Outside full mode the desired curse is 0, so the next call removes
    /// any remaining contribution.
    /// </summary>
    internal void Step(HuntSnapshot state, int actor)
    {
        Character local = Character.localCharacter;
        if (local != owner) { Clear(); owner = local; ledger = new OwnedCurseLedger(); }
        if (owner == null || !owner.IsLocal || owner.data == null || owner.refs == null || owner.refs.afflictions == null) return;
        HuntPlayer self = state == null ? null : state.Find(actor);
        float desired = state != null && state.Enabled && !state.FlowOnly && self != null
            ? self.DeathCurseTotal : 0f;
        // Nothing is written when nothing is desired and nothing was contributed.
        if (desired == 0f && ledger.Contribution == 0f) return;
        if (owner.refs.afflictions.currentStatuses == null || owner.refs.afflictions.currentStatuses.Length <= (int)CharacterAfflictions.STATUSTYPE.Curse) return;
        // A dead local body must never launch a native debuff-death animation.
        if (owner.data.dead && desired > 0f) return;
        Apply(desired);
    }
    /// <summary>
    /// The native status is stored on a 0 to 1 scale and is clamped and converted to 0 to 100 here,
    /// so 0.25 reads as 25.
    /// </summary>
    private float Read()
    {
        float[] statuses = owner.refs.afflictions.currentStatuses;
        if (statuses == null || statuses.Length <= (int)CharacterAfflictions.STATUSTYPE.Curse)
            throw new InvalidOperationException("Native curse status unavailable");
        return Mathf.Clamp01(statuses[(int)CharacterAfflictions.STATUSTYPE.Curse]) * 100f;
    }
    /// <summary>
    /// The ledger turns the desired and observed values into a target. The status is written only
    /// if the target differs by more than 0.0001. The ledger confirms the value read back
    /// afterwards, even when the write throws.
    /// </summary>
    private void Apply(float desired)
    {
        float observed = Read();
        float target = ledger.Plan(desired, observed);
        try {
            if (Math.Abs(target - observed) > 0.0001f) { owner.refs.afflictions.SetStatus(CharacterAfflictions.STATUSTYPE.Curse, target / 100f, false); owner.refs.afflictions.ForcePushStatus(1f); }
        }
        finally { ledger.Confirm(Read()); }
    }
    /// <summary>
    /// Removes this class's contribution from a still-valid local owner before the owner and ledger
    /// are discarded.
    /// </summary>
    internal void Clear()
    {
        if (owner != null && owner.IsLocal && owner.data != null && owner.refs != null && owner.refs.afflictions != null && ledger.Contribution > 0f)
            Apply(0f);
        owner = null; ledger = new OwnedCurseLedger();
    }
}
