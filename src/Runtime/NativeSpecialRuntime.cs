/*
 * Makes a networked cannon prop run through the master client while the hunt runtime is running,
 * and plays private combat sound cues for the local player. Harmony prefixes block a local light
 * attempt and turn it into a request signal sent to the master client. The master checks reach and
 * rules, simulates the landing point and broadcasts a scheduled shot. Each client then replays the
 * native lighting animation with its fuse shortened to end at the shared due time, and detonates
 * at the shot point once its shot window's poll returns the shot. Other prefixes suppress the
 * cannon's own pull, fire and launch steps and its muzzle area effect, and a transpiler swaps the
 * camera position used for cannon placement with the holder's eye position.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    /// <summary>
    /// Reflection handles for private members of the cannon, interaction and character types, plus
    /// conversion and packet helpers shared by the cannon bridge.
    /// </summary>
    internal static class SpecialNative
    {
        internal const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static readonly FieldInfo FireTime = typeof(ScoutCannon).GetField("fireTime", Flags);
        internal static readonly FieldInfo FallFor = typeof(ScoutCannon).GetField("fallFor", Flags);
        internal static readonly FieldInfo Lit = typeof(ScoutCannon).GetField("lit", Flags);
        internal static readonly FieldInfo Distance = typeof(Interaction).GetField("distance", Flags);
        /// <summary>
        /// Type.EmptyTypes selects the parameterless RPCA_Light overload only.
        /// </summary>
        internal static readonly MethodInfo Light = typeof(ScoutCannon).GetMethod("RPCA_Light", Flags, null, Type.EmptyTypes, null);
        /// <summary>
        /// Ready also requires this handle, so if WarpPlayer fails to resolve, the whole cannon
        /// flow is disabled too.
        /// </summary>
        internal static readonly MethodInfo Warp = typeof(Character).GetMethod("WarpPlayer", Flags, null, new[] { typeof(Vector3), typeof(bool) }, null);
        /// <summary>
        /// If any member fails to resolve, Ready is false and both RequestLight and
        /// HuntCannonRequest return without acting.
        /// </summary>
        internal static bool Ready { get { return FireTime != null && FallFor != null && Lit != null && Distance != null && Light != null && Warp != null; } }

        /// <summary>
        /// Returns the actor's character only when it is alive, not warping, owned by that same
        /// actor, and reported as loaded by the active adapter; otherwise it returns null.
        /// </summary>
        internal static Character Alive(int actor)
        {
            Character ch = NativeFlowAdapter.Find(actor);
            NativeFlowAdapter adapter = NativeFlowAdapter.Active;
            if (ch == null || ch.data == null || ch.data.dead || ch.warping || ch.photonView == null ||
                ch.photonView.OwnerActorNr != actor || adapter == null || !adapter.IsLoaded(actor)) return null;
            return ch;
        }

        internal static HuntPosition Position(Vector3 p) { return new HuntPosition(p.x, p.y, p.z); }
        internal static Vector3 Position(HuntPosition p) { return new Vector3(p.X, p.Y, p.Z); }
        /// <summary>
        /// Stamps a signal with the current snapshot's session, authority term, run, round and
        /// stage and with the body owner's revive version, so receivers can compare these scope
        /// fields later. Returns null when there is no snapshot or no player record for the body's
        /// owner. At and Due both start as now; the host later overwrites Due for shots.
        /// </summary>
        internal static HuntSpecialSignal Signal(SpecialSignalKind kind, int view, Guid identity, Character body)
        {
            HuntSnapshot s = HuntPropRuntime.State;
            HuntPlayer record = s == null || body == null || body.photonView == null ? null : s.Find(body.photonView.OwnerActorNr);
            if (record == null) return null;
            double now = PhotonNetwork.Time;
            return new HuntSpecialSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round,
                Stage = s.Stage, StageKey = s.StageKey, Kind = kind, ViewId = view, ItemIdentity = identity,
                Actor = record.Actor, BodyView = body.photonView.ViewID, ReviveVersion = record.ReviveVersion,
                Operation = Guid.NewGuid(), At = now, Due = now };
        }
        internal static byte[] Encode(HuntSpecialSignal signal)
        {
            return WireCodec.Encode(new HuntPacket { Kind = PacketKind.Special, Special = signal });
        }
        /// <summary>
        /// Returns null when decoding fails or the packet is not a Special packet, so callers only
        /// need a null check.
        /// </summary>
        internal static HuntSpecialSignal Decode(byte[] bytes)
        {
            HuntPacket packet;
            return WireCodec.TryDecode(bytes, out packet) && packet.Kind == PacketKind.Special ? packet.Special : null;
        }
    }

    /// <summary>
    /// Per-cannon bridge on the same object as the PhotonView and ScoutCannon. Every client uses it
    /// to request and animate shots, and the master client uses it to validate requests and
    /// schedule them.
    /// </summary>
    internal sealed class HuntCannonNetwork : MonoBehaviourPunCallbacks
    {
        private PhotonView view;
        private ScoutCannon cannon;
        private readonly CannonShotWindow window = new CannonShotWindow();
        /// <summary>
        /// Operation ids the host has already accepted; a repeated id is ignored, and once the set
        /// holds 4096 entries every further request is refused.
        /// </summary>
        private readonly HashSet<Guid> requests = new HashSet<Guid>();
        /// <summary>
        /// busyUntil is host-side and blocks new shots until the current one has fired and fallen;
        /// nextLocalRequestAt throttles this client's own requests.
        /// </summary>
        private double busyUntil, nextLocalRequestAt;
        /// <summary>
        /// A schedule received but not yet applied, waiting until the runtime runs and the shot is
        /// in scope; queuedSender is the master that sent it.
        /// </summary>
        private HuntSpecialSignal queued;
        private int queuedSender;
        private bool animating;
        /// <summary>
        /// The master's copy of the last scheduled shot, resent to players who join before it is
        /// due.
        /// </summary>
        private HuntSpecialSignal hostShot;
        /// <summary>
        /// Set only inside StartAnimation so that the light prefixes let the native light call
        /// through.
        /// </summary>
        internal bool AllowNativeLight;
        private void Awake() { view = GetComponent<PhotonView>(); cannon = GetComponent<ScoutCannon>(); }
        internal void RequestLight()
        {
            if (!SpecialNative.Ready || !HuntPropRuntime.Running || PhotonNetwork.LocalPlayer == null || view == null || view.ViewID <= 0 || PhotonNetwork.Time < nextLocalRequestAt) return;
            Character self = SpecialNative.Alive(PhotonNetwork.LocalPlayer.ActorNumber);
            if (self == null || !self.IsLocal) return;
            HuntSpecialSignal signal = SpecialNative.Signal(SpecialSignalKind.CannonRequest, view.ViewID, Guid.Empty, self);
            if (signal == null || !SpecialChecks.Request(HuntPropRuntime.State, signal, signal.Actor, SpecialSignalKind.CannonRequest, true, PhotonNetwork.Time)) return;
            // Throttle is one second of Photon time from the send, whatever the host decides; a
            // request at 100.2 blocks the next one until 101.2.
            nextLocalRequestAt = PhotonNetwork.Time + 1;
            view.RPC("HuntCannonRequest", RpcTarget.MasterClient, SpecialNative.Encode(signal));
        }
        [PunRPC]
        private void HuntCannonRequest(byte[] bytes, PhotonMessageInfo info)
        {
            // Only the master client handles requests.
            if (!PhotonNetwork.IsMasterClient || !SpecialNative.Ready || !HuntPropRuntime.Running || info.Sender == null || view == null || cannon == null) return;
            HuntSpecialSignal request = SpecialNative.Decode(bytes);
            if (request == null || request.ViewId != view.ViewID) return;
            // The body comes from the Photon sender rather than the payload, and its view must
            // match the signal's BodyView, so a request only counts for its own sender.
            Character body = SpecialNative.Alive(info.Sender.ActorNumber);
            double now = PhotonNetwork.Time;
            bool inReach = body != null && body.photonView.ViewID == request.BodyView && InReach(body);
            // Checks run in order: busy window, rule check with the reach result, capacity of the
            // operation set, then duplicate operation id.
            if (now < busyUntil || !SpecialChecks.Request(HuntPropRuntime.State, request, info.Sender.ActorNumber,
                SpecialSignalKind.CannonRequest, inReach, now) || requests.Count >= 4096 || !requests.Add(request.Operation)) return;
            // The barrel child "Cannon" gives the direction; its "Entry" child gives the start
            // point, falling back to the barrel position.
            Transform native = cannon.transform.Find("Cannon");
            Transform entry = native == null ? null : native.Find("Entry");
            if (native == null) return;
            Vector3 point, normal;
            ScoutCannonTrajectory.Simulate(entry == null ? native.position : entry.position, native.forward, out point, out normal);
            // The clone keeps the request's scope fields and actor but gets a new operation id,
            // the simulated landing point and the host time.
            HuntSpecialSignal shot = request.Clone(); shot.Kind = SpecialSignalKind.CannonShot;
            shot.Operation = Guid.NewGuid(); shot.Point = SpecialNative.Position(point); shot.At = now;
            float fire = (float)SpecialNative.FireTime.GetValue(cannon);
            float fall = (float)SpecialNative.FallFor.GetValue(cannon);
            // Values outside 0–20 s for the fuse and 0–10 s for the fall stop the shot from being
            // scheduled.
            if (float.IsNaN(fire) || float.IsInfinity(fire) || fire < 0 || fire > 20 || float.IsNaN(fall) || float.IsInfinity(fall) || fall < 0 || fall > 10) return;
            // With now 50, fire 3 and fall 2, Due is 53.5 and busyUntil is max(53.5, 55) = 55.
            shot.Due = now + fire + 0.5;
            busyUntil = Math.Max(shot.Due, now + fire + fall);
            hostShot = shot.Clone();
            // AllViaServer sends the schedule to the host as well, so the host animates through
            // the same handler and in the same order as everyone else.
            view.RPC("HuntCannonSchedule", RpcTarget.AllViaServer, SpecialNative.Encode(shot));
            HuntItemLog.Info("[hunt-cannon] host scheduled view=" + view.ViewID + " user=" + info.Sender.ActorNumber + " operation=" + shot.Operation + " due=" + shot.Due);
        }
        /// <summary>
        /// Measures from the character's head to the closest point on any enabled, active collider
        /// in the cannon hierarchy. It uses the game's interaction distance plus 0.35 of slack, and
        /// returns false for an unusable range.
        /// </summary>
        private bool InReach(Character ch)
        {
            if (Interaction.instance == null) return false;
            float range = (float)SpecialNative.Distance.GetValue(Interaction.instance);
            if (float.IsNaN(range) || float.IsInfinity(range) || range <= 0) return false;
            foreach (Collider collider in GetComponentsInChildren<Collider>(true))
                if (collider.enabled && collider.gameObject.activeInHierarchy && Vector3.Distance(ch.Head, collider.ClosestPoint(ch.Head)) <= range + 0.35f) return true;
            return false;
        }
        [PunRPC]
        private void HuntCannonSchedule(byte[] bytes, PhotonMessageInfo info)
        {
            // Schedules are accepted only from the current master client.
            if (info.Sender == null || PhotonNetwork.MasterClient == null || info.Sender.ActorNumber != PhotonNetwork.MasterClient.ActorNumber || view == null) return;
            HuntSpecialSignal shot = SpecialNative.Decode(bytes);
            // Shots arriving more than 0.5 s past their due time are dropped.
            if (shot == null || shot.Kind != SpecialSignalKind.CannonShot || shot.ViewId != view.ViewID || PhotonNetwork.Time > shot.Due + 0.5) return;
            // Only the latest schedule is kept; a newer one replaces an unapplied older one.
            queued = shot; queuedSender = info.Sender.ActorNumber;
            TrySchedule();
        }
        /// <summary>
        /// Runs from the RPC and from every Update, so a shot that arrives early waits until it can
        /// apply and is dropped 0.5 s after Due. The queue is cleared before Accept, so a rejected
        /// shot is not retried.
        /// </summary>
        private void TrySchedule()
        {
            if (queued == null) return;
            if (PhotonNetwork.Time > queued.Due + 0.5) { queued = null; return; }
            if (!HuntPropRuntime.Running || !queued.InScope(HuntPropRuntime.State)) return;
            HuntSpecialSignal shot = queued; queued = null;
            if (!window.Accept(HuntPropRuntime.State, shot, queuedSender, view.ViewID, PhotonNetwork.Time)) return;
            StartAnimation(shot);
        }
        /// <summary>
        /// Shortens the native fuse so the native animation ends 0.5 s before Due; with Due 53.5
        /// and now 51, fireTime becomes 2.0, or 0 if already late. The finally block restores the
        /// original fuse and closes the light gate even if the invoke throws.
        /// </summary>
        private void StartAnimation(HuntSpecialSignal shot)
        {
            float original = (float)SpecialNative.FireTime.GetValue(cannon);
            try
            {
                SpecialNative.FireTime.SetValue(cannon, (float)Math.Max(0, shot.Due - 0.5 - PhotonNetwork.Time));
                AllowNativeLight = true; SpecialNative.Light.Invoke(cannon, null); animating = true;
            }
            finally { AllowNativeLight = false; SpecialNative.FireTime.SetValue(cannon, original); }
        }
        /// <summary>
        /// While the runtime is stopped, it discards the window and animation but keeps a queued
        /// shot unless the room was left, the shot expired, or the state is no longer playing or in
        /// scope. While running, it retries the queue, cancels a pending shot that left scope, and
        /// detonates when the window yields one.
        /// </summary>
        private void Update()
        {
            if (!HuntPropRuntime.Running)
            {
                hostShot = null;
                window.Discard(); StopAnimation();
                HuntSnapshot state = HuntPropRuntime.State;
                if (queued != null && (!PhotonNetwork.InRoom || PhotonNetwork.Time > queued.Due + 0.5 || (state != null && (!CampfireRules.Playing(state) || !queued.InScope(state))))) queued = null;
                return;
            }
            TrySchedule();
            HuntSpecialSignal current = window.Pending;
            if (current != null && !current.InScope(HuntPropRuntime.State)) { window.Discard(); StopAnimation(); return; }
            HuntSpecialSignal shot = window.Poll(HuntPropRuntime.State, PhotonNetwork.Time);
            if (shot != null)
            {
                ScoutCannonBoom.Detonate(SpecialNative.Position(shot.Point));
                HuntItemLog.Info("[hunt-cannon] detonate operation=" + shot.Operation);
            }
        }
        /// <summary>
        /// A joiner gets the host's shot only before its due time; the joiner's schedule handler
        /// then applies its usual checks.
        /// </summary>
        public override void OnPlayerEnteredRoom(Photon.Realtime.Player player)
        {
            base.OnPlayerEnteredRoom(player);
            if (PhotonNetwork.IsMasterClient && HuntPropRuntime.Running && hostShot != null && hostShot.InScope(HuntPropRuntime.State) && PhotonNetwork.Time < hostShot.Due)
                view.RPC("HuntCannonSchedule", player, SpecialNative.Encode(hostShot));
        }
        /// <summary>
        /// Does nothing unless an animation was started; otherwise it halts the cannon's
        /// coroutines, clears its lit flag and stops every child particle system.
        /// </summary>
        private void StopAnimation()
        {
            if (!animating || cannon == null) return;
            animating = false; cannon.StopAllCoroutines();
            if (SpecialNative.Lit != null) SpecialNative.Lit.SetValue(cannon, false);
            foreach (ParticleSystem child in cannon.GetComponentsInChildren<ParticleSystem>(true)) child.Stop();
        }
        /// <summary>
        /// Disabling drops every pending shot so a re-enabled cannon starts clean.
        /// </summary>
        public override void OnDisable() { base.OnDisable(); hostShot = null; queued = null; window.Discard(); StopAnimation(); }
    }
    internal static class HuntCannonPatchRules
    {
        /// <summary>
        /// Native cannon behaviour runs when the object has no bridge or the hunt runtime is not
        /// running.
        /// </summary>
        internal static bool NativeEnabled(ScoutCannon cannon)
        {
            HuntCannonNetwork bridge = cannon == null ? null : cannon.GetComponent<HuntCannonNetwork>();
            return bridge == null || !HuntPropRuntime.Running;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "Light")]
    internal static class HuntCannonLightGate
    {
        /// <summary>
        /// While the hunt runs, a player's light attempt on a bridged cannon becomes a host
        /// request; returning false skips the original Light.
        /// </summary>
        private static bool Prefix(ScoutCannon __instance)
        {
            HuntCannonNetwork bridge = __instance.GetComponent<HuntCannonNetwork>();
            if (bridge == null || !HuntPropRuntime.Running || bridge.AllowNativeLight) return true;
            bridge.RequestLight(); return false;
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "RPCA_Light")]
    internal static class HuntCannonNativeLightGate
    {
        /// <summary>
        /// Blocks the native light RPC on bridged cannons during the hunt, except for the call made
        /// by StartAnimation.
        /// </summary>
        private static bool Prefix(ScoutCannon __instance) { HuntCannonNetwork bridge = __instance.GetComponent<HuntCannonNetwork>(); return bridge == null || !HuntPropRuntime.Running || bridge.AllowNativeLight; }
    }
    /// <summary>
    /// These prefixes skip the native pull, fire and launch steps, including their RPC receivers,
    /// so the scheduled detonation replaces them while the hunt runs.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "FixedUpdate")]
    internal static class HuntCannonPullGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "FireTargets")]
    internal static class HuntCannonFireGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "LaunchPlayers")]
    internal static class HuntCannonPlayersGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "LaunchItems")]
    internal static class HuntCannonItemsGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchTarget")]
    internal static class HuntCannonPlayerRpcGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(ScoutCannon), "RPCA_LaunchItem")]
    internal static class HuntCannonItemRpcGate { private static bool Prefix(ScoutCannon __instance) { return HuntCannonPatchRules.NativeEnabled(__instance); } }
    [HarmonyLib.HarmonyPatch(typeof(AOE), "Explode")]
    internal static class HuntCannonMuzzleAoeGate
    {
        /// <summary>
        /// Any area effect under a bridged cannon is suppressed while the runtime runs.
        /// </summary>
        private static bool Prefix(AOE __instance)
        {
            HuntCannonNetwork bridge = __instance.GetComponentInParent<HuntCannonNetwork>();
            return bridge == null || !HuntPropRuntime.Running;
        }
    }
    internal static class HuntCannonPlacement
    {
        /// <summary>
        /// For a cannon item held by the live, local, non-warping character while the runtime runs,
        /// returns the holder's camera position from GetCameraPos with argument -0.5. Otherwise it
        /// returns the camera transform's position unchanged.
        /// </summary>
        internal static Vector3 Origin(Transform camera, Constructable constructable)
        {
            Item item = constructable == null ? null : constructable.item;
            Character holder = item == null ? null : item.holderCharacter;
            if (!HuntPropRuntime.Running || !HuntSpecialDefinitions.Is(item, HuntSpecialKind.Cannon) ||
                holder == null || holder != Character.localCharacter || !holder.IsLocal || holder.data == null || holder.data.dead || holder.data.fullyPassedOut || holder.warping)
                return camera.position;
            return (Vector3)Eye.Invoke(holder, new object[] { -0.5f });
        }

        /// <summary>
        /// Resolved when the type initializes; Origin is reached only through the rewritten
        /// Constructable code.
        /// </summary>
        private static readonly MethodInfo Eye = HarmonyLib.AccessTools.Method(typeof(Character), "GetCameraPos", new[] { typeof(float) });

        /// <summary>
        /// Finds each sequence of loading MainCamera.instance, reading its transform and then its
        /// position. It inserts ldarg.0 before the position read and turns that read into a static
        /// call to Origin, which takes the Transform already on the stack and the Constructable
        /// instance. Labels and exception blocks move to the inserted instruction so jumps still
        /// land before both operands.
        /// </summary>
        internal static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Rewrite(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase original)
        {
            List<HarmonyLib.CodeInstruction> code = new List<HarmonyLib.CodeInstruction>(instructions);
            MethodInfo position = HarmonyLib.AccessTools.PropertyGetter(typeof(Transform), "position");
            MethodInfo transform = HarmonyLib.AccessTools.PropertyGetter(typeof(Component), "transform");
            FieldInfo mainCamera = HarmonyLib.AccessTools.Field(typeof(MainCamera), "instance");
            MethodInfo origin = HarmonyLib.AccessTools.Method(typeof(HuntCannonPlacement), "Origin");
            int matches = 0;
            for (int i = 0; i < code.Count; i++)
            {
                HarmonyLib.CodeInstruction current = code[i];
                // The i >= 2 guard keeps the two-instruction lookback inside the list.
                if (i >= 2 && code[i-2].opcode == System.Reflection.Emit.OpCodes.Ldsfld && Equals(code[i-2].operand, mainCamera) &&
                    code[i-1].Calls(transform) && current.Calls(position))
                {
                    HarmonyLib.CodeInstruction arg = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                    arg.labels.AddRange(current.labels); current.labels.Clear();
                    arg.blocks.AddRange(current.blocks); current.blocks.Clear();
                    yield return arg;
                    // Call rather than callvirt, because Origin is static.
                    current.opcode = System.Reflection.Emit.OpCodes.Call;
                    current.operand = origin;
                    matches++;
                }
                yield return current;
            }
            // TryUpdatePreview must contain two matches and any other method one; any other count
            // throws once enumeration ends, so the patch fails instead of applying partially.
            int expected = original.Name == "TryUpdatePreview" ? 2 : 1;
            if (matches != expected) throw new InvalidOperationException("Cannon placement camera origin changed: " + original.Name + " " + matches + "/" + expected);
        }
    }
    [HarmonyLib.HarmonyPatch(typeof(Constructable), "TryUpdatePreview")]
    internal static class HuntCannonPreviewOriginPatch
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        { return HuntCannonPlacement.Rewrite(instructions, __originalMethod); }
    }
    [HarmonyLib.HarmonyPatch(typeof(Constructable), "Update")]
    internal static class HuntCannonHoldOriginPatch
    {
        private static System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> Transpiler(System.Collections.Generic.IEnumerable<HarmonyLib.CodeInstruction> instructions, System.Reflection.MethodBase __originalMethod)
        { return HuntCannonPlacement.Rewrite(instructions, __originalMethod); }
    }
    // A private 2D cue facing the local character, independent of mesh culling.

    internal sealed class HuntCombatAudio : MonoBehaviour
    {
        /// <summary>
        /// Decides which cue kinds are due from the snapshot; pending cues are cancelled whenever
        /// playback is not possible.
        /// </summary>
        private readonly OwnerCombatSoundTracker tracker = new OwnerCombatSoundTracker();
        private readonly Dictionary<HuntSoundKind, AudioClip> clips = new Dictionary<HuntSoundKind, AudioClip>();
        /// <summary>
        /// Kinds whose load or upload failed once; they are never retried.
        /// </summary>
        private readonly HashSet<HuntSoundKind> failed = new HashSet<HuntSoundKind>();
        private AudioSource source;
        /// <summary>
        /// Maps a cue kind to its embedded resource stem; any kind not listed falls back to
        /// "hunter_knife".
        /// </summary>
        internal static string Resource(HuntSoundKind kind)
        {
            switch (kind)
            {
                case HuntSoundKind.SurvivorBurst: return "survivor_burst";
                case HuntSoundKind.SurvivorKnife: return "survivor_knife";
                case HuntSoundKind.SurvivorDart: return "survivor_dart";
                default: return "hunter_knife";
            }
        }
        private void Update()
        {
            HuntPlugin plugin = HuntApi.Plugin;
            Character self = Character.localCharacter;
            int actor = PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber;
            // A snapshot is used only when the plugin is active, fresh and adapter-ready and the
            // client is in a room.
            HuntSnapshot snap = plugin != null && plugin.isActiveAndEnabled && plugin.Fresh && plugin.AdapterReady && PhotonNetwork.InRoom ? plugin.CurrentView : null;
            HuntPlayer record = snap == null ? null : snap.Find(actor);
            // Cues play only during play, for the local, non-warping character owned by this
            // actor, whose record is connected and on a team.
            bool ready = CampfireRules.Playing(snap) && self != null && self.IsLocal && self.data != null && !self.warping && self.photonView != null && self.photonView.OwnerActorNr == actor && record != null && record.Connected && record.Team != HuntTeam.None;
            if (!ready)
            {
                tracker.CancelPending();
                if (source != null) source.Stop();
                return;
            }
            // Dead or fully passed-out players still count as ready; the tracker receives this as
            // a separate flag.
            bool controllable = !self.data.dead && !self.data.fullyPassedOut;
            foreach (HuntSoundKind kind in tracker.Poll(snap, actor, PhotonNetwork.Time, controllable)) Play(kind);
        }
        /// <summary>
        /// Lazily loads "HuntMod.Combat.&lt;stem&gt;.wav" from the assembly, decodes it as 16-bit
        /// PCM, creates a clip and uploads the samples. Any exception marks the kind as failed and
        /// logs a warning instead of propagating.
        /// </summary>
        private void Play(HuntSoundKind kind)
        {
            try
            {
                AudioClip clip;
                if (!clips.TryGetValue(kind, out clip))
                {
                    if (failed.Contains(kind)) return;
                    string name = "HuntMod.Combat." + Resource(kind) + ".wav";
                    byte[] bytes;
                    using (System.IO.Stream s = typeof(HuntCombatAudio).Assembly.GetManifestResourceStream(name))
                    {
                        if (s == null) throw new System.IO.FileNotFoundException(name);
                        using (System.IO.MemoryStream m = new System.IO.MemoryStream()) { s.CopyTo(m); bytes = m.ToArray(); }
                    }
                    Pcm16Wave wave = Pcm16Wave.Decode(bytes);
                    clip = AudioClip.Create("Hunt_" + Resource(kind), wave.Frames, wave.Channels, wave.SampleRate, false);
                    // The game's Mono runtime omits AudioClip.SetData(float[],int) even though the Unity module
                    // exposes it. Resolve the exact overload; failing closed preserves VFX and state signals.
                    System.Reflection.MethodInfo setData = typeof(AudioClip).GetMethod("SetData", BindingFlags.Public | BindingFlags.Instance, null,
                        new[] { typeof(float[]), typeof(int) }, null);
                    if (clip == null || setData == null || !(bool)setData.Invoke(clip, new object[] { wave.Samples, 0 })) throw new InvalidOperationException("Combat audio sample upload failed");
                    clips.Add(kind, clip);
                }
                if (source == null)
                {
                    // The source is created on first use as fully 2D with no doppler, so cues
                    // sound the same wherever the character stands.
                    source = gameObject.AddComponent<AudioSource>();
                    source.playOnAwake = false; source.loop = false; source.spatialBlend = 0f; source.dopplerLevel = 0f; source.volume = 1f;
                }
                // PlayOneShot lets several cues overlap on the single source.
                source.PlayOneShot(clip, 1f);
                if (HuntApi.Plugin != null) HuntApi.Plugin.Note("[hunt-audio] private2d actor=" + PhotonNetwork.LocalPlayer.ActorNumber + " cue=" + kind);
            }
            catch (Exception e)
            {
                failed.Add(kind);
                HuntItemLog.Warn("[hunt-audio] " + kind + ": " + e.Message);
            }
        }
        private void OnDisable() { tracker.CancelPending(); if (source != null) source.Stop(); }
        /// <summary>
        /// Destroys the clips created at runtime by AudioClip.Create and empties the cache.
        /// </summary>
        private void OnDestroy() { OnDisable(); foreach (AudioClip clip in clips.Values) if (clip != null) Destroy(clip); clips.Clear(); }
    }
}
