/*
 * Runs the hunt mode over Photon with the master client as the single authority. The host owns a
 * HuntEngine: it ticks the engine, keeps the roster in sync and sends each player a per-viewer
 * snapshot on one custom event code. Other clients send Hello, command, cast, effect and petrify
 * packets to the master and keep only the snapshots their inbox accepts. Update drives each frame:
 * it resets on a room change, rebuilds or drops the engine when the master changes, then steps
 * lifecycle, equipment and local state through the adapter. Any adapter exception goes to Fault,
 * which blocks the adapter and suspends an enabled engine on the host.
 */
using System.Collections.Generic;
using System;
using BepInEx;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HuntMod.Core;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HuntMod.Runtime
{
    /// <summary>
    /// Because the plugin registers itself as a Photon callback target, OnEvent sees every raised
    /// event and must filter on EventCode itself.
    /// </summary>
    [BepInPlugin("local.peak.huntmod", "PEAK Hunt Mod", "0.5.6")]
    [BepInDependency("com.github.PEAKModding.PEAKLib.Items")]
    public sealed class HuntPlugin : BaseUnityPlugin, IOnEventCallback
    {
        /// <summary>
        /// Send and OnEvent share this code, and events with any other code are ignored.
        /// </summary>
        const byte EventCode = 198;
        ConfigEntry<bool> enabledEntry; ConfigEntry<float> voteEntry;
        /// <summary>
        /// registered keeps add and remove of the callback target balanced. wanted is the host's
        /// desired enabled state, applied on a later Update. applied records that the adapter
        /// changed local state, so Restore must undo it. adapterFault blocks adapter use until the
        /// next Attach. missingWarned limits the missing-features warning to once per Attach.
        /// </summary>
        bool registered, wanted, applied, adapterFault, missingWarned;
        /// <summary>
        /// room is compared by reference to detect a new room. sequence is the last command
        /// sequence used here and is raised to match the server's LastCommandSequence.
        /// </summary>
        object room; int master; long sequence;
        /// <summary>
        /// The inbox is told the current master on each master change, and all incoming State
        /// snapshots go through its Accept.
        /// </summary>
        readonly AuthorityInbox inbox = new AuthorityInbox();
        readonly EffectJournal journal = new EffectJournal();
        readonly EffectReceiptInbox effects = new EffectReceiptInbox();
        /// <summary>
        /// Holds the readiness each peer reported in its Hello packet, for SyncRoster to read.
        /// </summary>
        readonly PeerReadiness capabilities = new PeerReadiness();
        /// <summary>
        /// Together with budgetCount, this is the per-actor rate limit used by Budget.
        /// </summary>
        readonly Dictionary<int,double> budgetWindow = new Dictionary<int,double>();
        readonly Dictionary<int,int> budgetCount = new Dictionary<int,int>();
        /// <summary>
        /// A combat command held back until its native cast finishes, with Due measured in Photon
        /// time.
        /// </summary>
        sealed class PendingCombat
        {
            internal HuntCommand Command;
            internal double Due;
        }
        /// <summary>
        /// Holds at most one parked command per actor; later ones are rejected while one waits.
        /// </summary>
        readonly Dictionary<int,PendingCombat> pendingCombat = new Dictionary<int,PendingCombat>();
        long receiptSequence, castSignalSequence;
        /// <summary>
        /// Deadlines in Photon time; setting one to zero makes the next Update act at once.
        /// </summary>
        double nextRoster, nextSnapshot, nextHello, nextReceipt, nextPetrify;
        /// <summary>
        /// Measured in realtimeSinceStartup, not Photon time; Fresh and the staleness check in
        /// Update compare against it with a 5-second window.
        /// </summary>
        float lastReceived;
        HuntEngine engine; HuntSnapshot latest;
        public string LastMessage { get; private set; }
        /// <summary>
        /// Returns a clone, so outside callers cannot change the stored snapshot.
        /// </summary>
        public HuntSnapshot Current
        {
            get { return latest == null ? null : latest.Clone(); }
        }
        /// <summary>
        /// With no snapshot or a full-mode snapshot, full Ready is required. A flow-only snapshot
        /// needs only FlowReady. A fault always yields false, because the condition and the
        /// fallback both test adapterFault.
        /// </summary>
        public bool AdapterReady
        {
            get { return !adapterFault && (latest == null || !latest.FlowOnly) ? adapter.Ready : !adapterFault && adapter.FlowReady; }
        }
        /// <summary>
        /// Returns the stored object without cloning, so internal callers must not modify it.
        /// </summary>
        internal HuntSnapshot CurrentView
        {
            get { return latest; }
        }
        internal bool Fresh
        {
            // True only when a snapshot arrived within the last 5 real seconds and the adapter has
            // not faulted.
            get { return latest != null && Time.realtimeSinceStartup - lastReceived <= 5f && !adapterFault; }
        }
        internal void Note(string message)
        {
            Logger.LogInfo(message);
        }
        internal void Warn(string message)
        {
            Logger.LogWarning(message);
        }
        bool IsHost { get { return PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient; } }
        /// <summary>
        /// Returns 0 when there is no local player, so actor lookups for 0 find nobody.
        /// </summary>
        int Me { get { return PhotonNetwork.LocalPlayer == null ? 0 : PhotonNetwork.LocalPlayer.ActorNumber; } }
        /// <summary>
        /// A placeholder adapter that Awake replaces with the native flow adapter.
        /// </summary>
        IHuntGameAdapter adapter = new PendingGameAdapter();
        void Awake()
        {
            // The mode always starts off: wanted is cleared right below whatever the config holds,
            // and only SetMode or StartFlowTest set it again.
            enabledEntry = Config.Bind("Mode", "Enabled", false, "Default off. Full gameplay test requires native templates, RPCs, hooks and UI readiness.");
            voteEntry = Config.Bind("Mode", "VoteSeconds", 20f, "Host ballot timeout; provisional framework default, 1 to 120 seconds.");
            wanted = false;
            // Switching the config off clears the wish, while switching it on does not enable
            // anything.
            enabledEntry.SettingChanged += delegate { if (!enabledEntry.Value) wanted = false; };
            HuntApi.Plugin = this;
            Register();
            Logger.LogInfo("Hunt Mod loaded; full gameplay test available after native capability checks; default off.");
            // The attach succeeds here because no snapshot or engine exists yet. A hook install
            // failure afterwards sets the fault flag, which only a later Attach clears.
            Attach(new NativeFlowAdapter());
            try { NativeFlowHooks.Install(); }
            catch (Exception error) { adapterFault = true; LastMessage = "native-hooks-unavailable"; Logger.LogError("Hunt flow hooks unavailable: " + error); }
            gameObject.AddComponent<HuntUiFontDriver>();
            gameObject.AddComponent<HuntCombatAudio>();
            gameObject.AddComponent<NativeProtectionGlowDriver>();
            gameObject.AddComponent<HuntFlowUi>();
            gameObject.AddComponent<HuntResultPanel>();
            gameObject.AddComponent<HuntCombatHud>();
            gameObject.AddComponent<HuntIdentityLabels>();
            gameObject.AddComponent<HuntTraceHud>();
            gameObject.AddComponent<HuntSpecialRuntime>();
            gameObject.AddComponent<NativeEvolution>();
            gameObject.AddComponent<HuntEvolutionUi>();
            // Weapon, prop and special definitions are registered by coroutines, so they finish
            // after Awake returns.
            StartCoroutine(HuntWeaponDefinitions.Register(Info.Metadata));
            StartCoroutine(HuntPropDefinitions.Register(Info.Metadata));
            StartCoroutine(HuntSpecialDefinitions.Register(Info.Metadata));
        }
        /// <summary>
        /// Re-adds the callback target after a disable. The null check skips this until Awake has
        /// bound the config.
        /// </summary>
        void OnEnable() { if (enabledEntry != null) Register(); }
        void Register()
        {
            if (!registered) { PhotonNetwork.AddCallbackTarget(this); registered = true; }
        }
        /// <summary>
        /// Releases result-panel input, unregisters from Photon and undoes any local state the
        /// adapter applied.
        /// </summary>
        void OnDisable() { HuntResultPanel.ReleaseInput(); if (registered) { PhotonNetwork.RemoveCallbackTarget(this); registered = false; } Restore(); }
        /// <summary>
        /// Clears the API reference only if it still points at this instance.
        /// </summary>
        void OnDestroy() { OnDisable(); if (HuntApi.Plugin == this) HuntApi.Plugin = null; }
        /// <summary>
        /// Clamps the vote timeout to 1 to 120 seconds, using 20 for NaN or infinity. For example,
        /// 300 becomes 120 and 0.2 becomes 1.
        /// </summary>
        HuntRules Rules()
        {
            float seconds = voteEntry.Value;
            if (float.IsNaN(seconds) || float.IsInfinity(seconds)) seconds = 20f;
            return new HuntRules(Math.Max(1f, Math.Min(120f, seconds)));
        }
        /// <summary>
        /// Refuses a null adapter or a swap while the current snapshot is enabled, and an existing
        /// engine must accept the new combat world first. Restore runs before the swap, so the old
        /// adapter undoes its own state. Setting nextHello to 0 makes a client announce its new
        /// readiness on the next frame.
        /// </summary>
        public bool Attach(IHuntGameAdapter value)
        {
            if (value == null || Current != null && Current.Enabled) { LastMessage = "disable-mode-before-changing-adapter"; return false; }
            if (engine != null && !engine.SetCombatWorld(Me, value)) return false;
            Restore(); adapter = value; adapterFault = false; missingWarned = false; nextHello = 0; return true;
        }
        /// <summary>
        /// Host only. Enabling needs an engine, no fault and full readiness. Flow-only is cleared
        /// when enabling from disabled, so an earlier flow test does not carry over into a real
        /// run.
        /// </summary>
        public bool SetMode(bool value)
        {
            if (!IsHost) { LastMessage = "host-only"; return false; }
            if (value && (engine == null || adapterFault || !adapter.Ready)) { LastMessage = "adapter-not-ready: " + adapter.MissingFeatures; return false; }
            if (value && !engine.Enabled) engine.SetFlowOnly(Me, false);
            return SetModeCore(value);
        }
        bool SetModeCore(bool value)
        {
            // The wish is also saved to config. Without an engine the call still returns true, and
            // Update applies the wish once the host has an engine. An "unchanged" result counts as
            // success.
            wanted = value; enabledEntry.Value = value;
            if (engine != null) { CommandResult result = engine.SetEnabled(Me, value, PhotonNetwork.Time); Broadcast(result.Code); return result.Accepted || result.Code == "unchanged"; }
            return true;
        }
        /// <summary>
        /// Runs only while the engine is disabled. It marks the engine flow-only and broadcasts
        /// that before enabling through SetModeCore.
        /// </summary>
        public bool StartFlowTest()
        {
            if (!IsHost || engine == null || engine.Enabled || adapterFault || !adapter.FlowReady) { LastMessage = "flow-test-not-ready-or-host-only"; return false; }
            if (!engine.SetFlowOnly(Me, true)) return false;
            Broadcast(""); return SetModeCore(true);
        }
        /// <summary>
        /// Clears applied before calling the adapter, so a throwing cleanup is attempted once and
        /// only logged, without faulting.
        /// </summary>
        void Restore() { if (!applied) return; applied = false; try { adapter.RestoreLocalState(); } catch (Exception e) { Logger.LogError("Local hunt cleanup failed: " + e.Message); } }
        /// <summary>
        /// Drops all per-room state and zeroes counters and deadlines. Setting master to 0 also
        /// makes the next Update take the master-change path.
        /// </summary>
        void ResetRoom()
        {
            Restore();
            if (adapter is NativeFlowAdapter native) native.ResetSession();
            room = null; master = 0; engine = null; latest = null; sequence = receiptSequence = castSignalSequence = 0;
            inbox.Reset(); effects.Clear(); capabilities.Clear(); budgetWindow.Clear(); budgetCount.Clear(); pendingCombat.Clear(); nextHello = nextSnapshot = nextRoster = nextReceipt = nextPetrify = 0;
        }
        void Update()
        {
            // Leaving the room resets once, because room is null after the first reset.
            if (!PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) { if (room != null) ResetRoom(); return; }
            int newMaster = PhotonNetwork.MasterClient.ActorNumber;
            if (!object.ReferenceEquals(room, PhotonNetwork.CurrentRoom)) { ResetRoom(); room = PhotonNetwork.CurrentRoom; }
            // A new master invalidates everything derived from peers. The new host either builds a
            // fresh engine or resumes from the last snapshot through SuspendForNewHost and takes
            // over that snapshot's enabled wish. Other clients drop the engine.
            if (newMaster != master) {
                HuntSnapshot previous = latest; master = newMaster; inbox.SetMaster(newMaster); effects.Clear(); capabilities.Clear(); pendingCombat.Clear();
                if (IsHost) { engine = previous == null ? new HuntEngine(Me, Rules(), adapter, Environment.TickCount) : HuntEngine.SuspendForNewHost(previous, Me, Rules(), adapter, Environment.TickCount); if (previous != null) wanted = previous.Enabled; }
                else engine = null;
                nextHello = nextSnapshot = nextRoster = 0;
            }
            double now = PhotonNetwork.Time;
            if (IsHost && engine != null) {
                // Rebuilds the roster every half second.
                if (now >= nextRoster) { nextRoster = now + .5; SyncRoster(now); }
                long before = engine.Revision;
                // A wish the adapter cannot serve stays pending and logs the missing features
                // once. Otherwise the engine is moved toward the wish.
                if (wanted && !AdapterReady) { if (!missingWarned) { missingWarned = true; Logger.LogWarning("Mode remains inactive: " + adapter.MissingFeatures); } }
                else if (wanted != engine.Enabled) engine.SetEnabled(Me, wanted, now);
                engine.Tick(now);
                // The wish and the tick broadcast only when they actually changed the revision.
                if (engine.Revision != before) Broadcast("");
                // Parked combat commands whose cast time has passed run here, after the tick.
                DrainCombat(now);
                // The host opens the vote with the Y key during AwaitingVote, but not while the
                // pause menu is open.
                if (AdapterReady && !GUIManager.InPauseMenu && Input.GetKeyDown(KeyCode.Y) && engine.Phase == HuntPhase.AwaitingVote) { CommandResult result = engine.OpenVote(Me, now); Broadcast(result.Code); }
                // Sends the state every half second even when unchanged, keeping clients inside
                // their 5-second freshness window.
                if (now >= nextSnapshot) { nextSnapshot = now + .5; Broadcast(""); }
            } else if (now >= nextHello) { nextHello = now + 2; Send(new HuntPacket { Kind = PacketKind.Hello, Ready = !adapterFault && adapter.Ready, FlowReady = !adapterFault && adapter.FlowReady, Loaded = Loaded(Me) }, master); }
            if (adapter is NativeFlowAdapter nativeLifecycle && !adapterFault) {
                try {
                    nativeLifecycle.ObserveLifecycle();
                    // Once lifecycle observation succeeds, the host refreshes traces and
                    // broadcasts only when that reports a change.
                    if (IsHost && engine != null && Fresh && AdapterReady && engine.RefreshTraces(Me, nativeLifecycle, now)) Broadcast("");
                }
                catch (Exception error) { Fault(error); }
            }
            HuntSnapshot s = latest;
            // Fresh guarantees s is non-null before s.FlowOnly is read. Equipment is stepped in
            // flow-only mode, when the mode is disabled, or when the adapter is fully ready.
            if (adapter is NativeFlowAdapter nativeEquipment && !adapterFault && Fresh && (s.FlowOnly || !s.Enabled || AdapterReady)) {
                try {
                    HuntEffectReceipt receipt = nativeEquipment.StepEquipment(s, Me, effects, journal, now);
                    var petrifyReport = nativeEquipment.Status.Report(s, Me);
                    // Petrify reports go out at most every half second. The host handles its own
                    // report directly, and clients send theirs to the master.
                    if (petrifyReport != null && now >= nextPetrify) {
                        nextPetrify = now + .5; if (IsHost) AcceptPetrify(Me, petrifyReport); else Send(new HuntPacket { Kind = PacketKind.Petrify, Petrify = petrifyReport }, master);
                    }
                    // Receipts are also limited to one per half second. The sequence number is
                    // assigned only when a receipt is actually sent.
                    if (receipt != null && now >= nextReceipt) { nextReceipt = now + .5; receipt.Sequence = ++receiptSequence; if (IsHost) AcceptEffects(Me, receipt); else Send(new HuntPacket { Kind = PacketKind.Effects, Effects = receipt }, master); }
                }
                catch (Exception error) { Fault(error); }
            }
            // Local state is applied only for an enabled snapshot, a ready adapter and data under
            // 5 real seconds old, and is undone otherwise. The host refreshes lastReceived through
            // its own Broadcast.
            if (s == null || !s.Enabled || !AdapterReady || Time.realtimeSinceStartup - lastReceived > 5f) { Restore(); return; }
            // applied is set before the call, so Restore still runs if ApplyLocalState throws
            // partway through.
            try { journal.SetSession(s.Session); applied = true; adapter.ApplyLocalState(s, Me, now, journal); }
            catch (Exception error) { Fault(error); }
        }
        /// <summary>
        /// Marks the adapter faulted and undoes local state. On the host, an enabled engine is also
        /// suspended and peers are told why.
        /// </summary>
        void Fault(Exception e)
        {
            adapterFault = true; LastMessage = "native-adapter-failed"; Logger.LogError("Hunt native adapter failed: " + e); Restore();
            if (IsHost && engine != null && engine.Enabled) { engine.Suspend(Me, PhotonNetwork.Time); Broadcast(LastMessage); }
        }
        /// <summary>
        /// Lets other components report a native failure through the same fault path.
        /// </summary>
        internal void NativeFailure(Exception error) { Fault(error); }
        bool Loaded(int actor)
        {
            // A throwing adapter faults and the actor counts as not loaded.
            try { return AdapterReady && adapter.IsLoaded(actor); }
            catch (Exception e) { Fault(e); return false; }
        }
        /// <summary>
        /// Each room player's readiness comes from the local adapter or from its Hello. During an
        /// enabled full run with Run above 0, it also needs matching inventory, loadout and petrify
        /// receipts and native equipment and balance checks. Players no longer in the room are
        /// marked disconnected.
        /// </summary>
        void SyncRoster(double now)
        {
            HuntSnapshot current = engine.Snapshot; bool flowOnly = current.FlowOnly; NativeFlowAdapter native = adapter as NativeFlowAdapter;
            foreach (KeyValuePair<int,Photon.Realtime.Player> pair in PhotonNetwork.CurrentRoom.Players)
            {
                bool ready = pair.Key == Me ? AdapterReady : capabilities.IsReady(pair.Key, flowOnly, now);
                if (!flowOnly && current.Enabled && current.Run > 0) ready = ready && effects.InventoryReady(pair.Key, current) && effects.LoadoutReady(pair.Key, current) && effects.PetrifyReady(pair.Key, current) && (native == null || native.Equipment.Matches(current, pair.Key) && native.Status.VerifyBalance(current, pair.Key));
                engine.UpsertPlayer(Me, pair.Key, pair.Value.NickName, true, ready && Loaded(pair.Key), now);
            }
            foreach (HuntPlayer player in engine.Snapshot.Players)
                if (!PhotonNetwork.CurrentRoom.Players.ContainsKey(player.Actor) && player.Connected) engine.UpsertPlayer(Me, player.Actor, player.Name, false, false, now);
        }
        /// <summary>
        /// Uses a fixed one-second window per actor that allows 10 events. For example, with a
        /// window starting at t=3.0, the 11th event at t=3.9 is dropped, and an event at t=4.0
        /// opens a new window.
        /// </summary>
        bool Budget(int actor, double now)
        {
            if (!budgetWindow.TryGetValue(actor, out double start) || now - start >= 1.0) { budgetWindow[actor] = now; budgetCount[actor] = 0; }
            return ++budgetCount[actor] <= 10;
        }
        public void OnEvent(EventData data)
        {
            // Checks run in a fixed order: code, room, sender in room, and for clients the sender
            // must be the master. The budget is charged before decoding, so malformed packets also
            // use up the sender's allowance.
            if (data.Code != EventCode || !PhotonNetwork.InRoom || PhotonNetwork.MasterClient == null) return;
            if (!PhotonNetwork.CurrentRoom.Players.ContainsKey(data.Sender)) return;
            if (!IsHost && data.Sender != PhotonNetwork.MasterClient.ActorNumber) return;
            if (!Budget(data.Sender, PhotonNetwork.Time)) return;
            if (!WireCodec.TryDecode(data.CustomData as byte[], out HuntPacket packet)) return;
            // Special packets are handled by host and clients alike whenever the adapter is ready.
            if (packet.Kind == PacketKind.Special && AdapterReady) { if (HuntSpecialRuntime.Active != null) HuntSpecialRuntime.Active.Receive(data.Sender, packet.Special); return; }
            if (IsHost && engine != null)
            {
                // The host records the peer's readiness, resyncs the roster and replies with state
                // straight to that peer.
                if (packet.Kind == PacketKind.Hello) { capabilities.Observe(data.Sender, packet.Ready, packet.FlowReady, packet.Loaded, PhotonNetwork.Time); SyncRoster(PhotonNetwork.Time); SendState(data.Sender, ""); }
                else if (packet.Kind == PacketKind.Effects && AdapterReady) AcceptEffects(data.Sender, packet.Effects);
                else if (packet.Kind == PacketKind.Cast && AdapterReady) AcceptCast(data.Sender, packet.Cast);
                else if (packet.Kind == PacketKind.Petrify && AdapterReady) AcceptPetrify(data.Sender, packet.Petrify);
                else if (packet.Kind == PacketKind.Flare && AdapterReady) ReceiveFlare(data.Sender, packet.Flare);
                else if (packet.Kind == PacketKind.Command && packet.Command.Kind != CommandKind.OpenVote && AdapterReady) { CommandResult result = ExecuteCommand(data.Sender, packet.Command); SendState(data.Sender, result.Code); Broadcast(""); }
            }
            else
            {
                if (packet.Kind == PacketKind.State && inbox.Accept(data.Sender, packet.State)) Received(packet.State, packet.Message);
                else if (packet.Kind == PacketKind.Flare && AdapterReady) ReceiveFlare(data.Sender, packet.Flare);
            }
        }


        /// <summary>
        /// A signal aimed at the local player is delivered directly instead of over the network.
        /// </summary>
        internal void SendSpecial(HuntSpecialSignal signal, int target)
        {
            if (target <= 0 || !AdapterReady || !Fresh || HuntSpecialRuntime.Active == null) return;
            if (target == Me) HuntSpecialRuntime.Active.Receive(Me, signal);
            else Send(new HuntPacket { Kind = PacketKind.Special, Special = signal }, target);
        }
        void ReceiveFlare(int sender, HuntFlareSignal signal)
        {
            // Flares are handled only by the native adapter, and its failures fault the plugin.
            if (!(adapter is NativeFlowAdapter native)) return;
            try { native.Finale.Receive(sender, signal); } catch (Exception error) { Fault(error); }
        }
        internal void SendFlare(HuntFlareSignal signal, int target)
        {
            if (target <= 0 || !AdapterReady) return;
            if (target == Me) ReceiveFlare(Me, signal);
            else Send(new HuntPacket { Kind = PacketKind.Flare, Flare = signal }, target);
        }
        void AcceptPetrify(int sender, HuntPetrifyReport report)
        {
            // Host only. The native status checks the report before the engine sees it, and peers
            // are updated only if the engine accepts it.
            if (!IsHost || engine == null || !(adapter is NativeFlowAdapter native)) return;
            try {
                if (!native.Status.VerifyReport(sender, report)) return;
                CommandResult result = engine.ObserveNativePetrify(Me, sender, report, PhotonNetwork.Time);
                if (result.Accepted) { Note("[hunt-status] native accepted actor=" + sender + " epoch=" + report.Epoch + " sequence=" + report.Sequence); Broadcast(""); }
            } catch (Exception error) { Fault(error); }
        }
        void AcceptEffects(int sender, HuntEffectReceipt receipt)
        {
            if (!IsHost || engine == null) return;
            HuntSnapshot current = engine.Snapshot;
            // Only receipts the effect inbox accepts go further.
            if (!effects.Accept(sender, receipt, current)) return;
            NativeFlowAdapter native = adapter as NativeFlowAdapter;
            HuntPlayer player = current.Find(sender);
            // For a pending revive, the engine confirms it when the native revival can confirm.
            // Otherwise it records a revive death when a restart is possible. The native side is
            // updated only after the engine accepts.
            if (player != null && player.PendingRevive && native != null && native.Revival.CanConfirm(current, sender, effects)) {
                CommandResult result = engine.ConfirmRevive(Me, sender, current.Run, player.ReviveVersion, PhotonNetwork.Time);
                if (result.Accepted) { native.Revival.Confirm(current, sender, effects, journal); Broadcast(""); }
            }
            else if (player != null && player.PendingRevive && native != null && native.Revival.CanRestart(current, sender, effects)) {
                CommandResult result = engine.NativeReviveDeath(Me, sender, current.Run, player.ReviveVersion, PhotonNetwork.Time);
                if (result.Accepted) { native.Revival.RetireFailed(sender, journal); Broadcast(""); }
            }
            // Resyncs the roster after every accepted receipt, because readiness depends on these
            // receipts.
            SyncRoster(PhotonNetwork.Time);
        }
        void Received(HuntSnapshot state, string message)
        {
            // Stores a clone, and an empty message keeps the previous LastMessage.
            latest = state.Clone(); lastReceived = Time.realtimeSinceStartup; if (!string.IsNullOrEmpty(message)) LastMessage = message;
            // Raises sequence to the server's last seen value, so the next command is numbered
            // above it.
            HuntPlayer me = state.Find(Me); if (me != null) sequence = Math.Max(sequence, me.LastCommandSequence);
            // Subscriber errors are only logged, so a failing UI cannot stop state from being
            // stored.
            try { HuntApi.Publish(state); } catch (Exception error) { Logger.LogWarning("Hunt UI subscriber failed: " + error.Message); }
        }
        void Send(HuntPacket packet, int target)
        {
            if (!PhotonNetwork.InRoom) return; RaiseEventOptions options = new RaiseEventOptions();
            // A positive target sends to that actor only; otherwise the event goes to all other
            // players. Events are always sent reliably.
            if (target > 0) options.TargetActors = new[] { target }; else options.Receivers = ReceiverGroup.Others;
            PhotonNetwork.RaiseEvent(EventCode, WireCodec.Encode(packet), options, SendOptions.SendReliable);
        }
        void SendState(int target, string message) { SendState(target, engine.Snapshot, message); }
        void SendState(int target, HuntSnapshot snapshot, string message)
        {
            // Each viewer gets its own filtered snapshot from HuntTraceRules.ForViewer.
            Send(new HuntPacket { Kind = PacketKind.State, State = HuntTraceRules.ForViewer(snapshot, target), Message = message ?? "" }, target);
        }
        void Broadcast(string message)
        {
            // The host feeds its own filtered view through the inbox like any client. Peers
            // receive an empty message, so the message text reaches only the host's LastMessage.
            if (!IsHost || engine == null) return; HuntSnapshot snapshot = engine.Snapshot; HuntSnapshot local = HuntTraceRules.ForViewer(snapshot, Me);
            if (inbox.Accept(Me, local)) Received(local, message);
            foreach (int actor in PhotonNetwork.CurrentRoom.Players.Keys) if (actor != Me) SendState(actor, snapshot, "");
        }
        CommandResult ExecuteCommand(int actor, HuntCommand command)
        {
            NativeFlowAdapter native = adapter as NativeFlowAdapter;
            HuntSnapshot snapshot = engine.Snapshot;
            // If the native cast finishes more than 1 ms in the future, the command is parked and
            // reported as not accepted. Only the first parked command per actor is kept.
            if (native != null && native.Combat.FinishTime(actor, command, snapshot, out double finish) && PhotonNetwork.Time + 0.001 < finish) {
                if (!pendingCombat.ContainsKey(actor)) { pendingCombat.Add(actor, new PendingCombat{Command = command, Due = finish}); }
                return new CommandResult(false, "waiting-for-native-cast-time", snapshot.Revision, false);
            }
            return ExecuteCommandNow(actor, command);
        }
        void DrainCombat(double now)
        {
            if (pendingCombat.Count == 0) return;
            // Iterates a copy of the keys because due entries are removed inside the loop.
            foreach (int actor in new List<int>(pendingCombat.Keys)) {
                PendingCombat pending = pendingCombat[actor]; if (now < pending.Due) continue;
                pendingCombat.Remove(actor); CommandResult result = ExecuteCommandNow(actor, pending.Command);
                // The requester gets the result code directly, and then everyone gets the new
                // state.
                if (actor != Me) SendState(actor, result.Code);
                Broadcast(result.Code);
            }
        }
        CommandResult ExecuteCommandNow(int actor, HuntCommand command)
        {
            try {
                // Summits are refreshed first. With the native adapter, engine execution runs as a
                // callback inside the native combat step, and evolution is notified only when the
                // command is accepted.
                if (adapter is NativeFlowAdapter native) native.Finale.RefreshSummits(engine.Snapshot);
                CommandResult result = adapter is NativeFlowAdapter adapted
                    ? adapted.Combat.Execute(actor, command, engine.Snapshot, () => engine.Execute(actor, command, PhotonNetwork.Time))
                    : engine.Execute(actor, command, PhotonNetwork.Time);
                if (result.Accepted && NativeEvolution.Active != null) NativeEvolution.Active.Command(actor, command, engine.Snapshot);
                return result;
            }
            catch (Exception error) { Fault(error); return new CommandResult(false, "native-adapter-failed", engine.Snapshot.Revision, false); }
        }
        void AcceptCast(int actor, HuntCastSignal cast)
        {
            // Host only. Native combat records the cast for later use by FinishTime.
            if (!IsHost || engine == null || !(adapter is NativeFlowAdapter native)) return;
            try { native.Combat.ObserveCast(actor, cast, engine.Snapshot, PhotonNetwork.Time); }
            catch (Exception error) { Fault(error); }
        }
        internal HuntCastSignal BeginCast(HuntWeapon weapon, int view, Guid identity)
        {
            // Needs a fresh snapshot and a ready adapter, and returns null otherwise. The same
            // counter supplies both Sequence and CastId.
            HuntSnapshot snapshot = CurrentView; if (snapshot == null || !Fresh || !AdapterReady) return null;
            long id = ++castSignalSequence;
            HuntCastSignal cast = new HuntCastSignal { Session = snapshot.Session, AuthorityTerm = snapshot.AuthorityTerm, Run = snapshot.Run,
                Round = snapshot.Round, Stage = snapshot.Stage, Sequence = id, CastId = id, Weapon = weapon, Identity = identity, ViewId = view };
            if (IsHost) AcceptCast(Me, cast); else Send(new HuntPacket { Kind = PacketKind.Cast, Cast = cast }, master);
            return cast;
        }

        internal void CancelCast(HuntCastSignal started)
        {
            if (started == null || !PhotonNetwork.InRoom) return;
            // The cancellation keeps the original CastId but takes a new sequence number and sets
            // Cancel.
            HuntCastSignal cancellation = started.Clone(); cancellation.Sequence = ++castSignalSequence; cancellation.Cancel = true;
            if (IsHost) AcceptCast(Me, cancellation); else Send(new HuntPacket { Kind = PacketKind.Cast, Cast = cancellation }, master);
        }
        /// <summary>
        /// Plain commands carry CastId 0.
        /// </summary>
        public void Submit(CommandKind kind, int target, bool agree) { SubmitCommand(kind, target, agree, 0); }

        internal long SubmitCombat(CommandKind kind, int target, long castId) { return SubmitCommand(kind, target, false, castId); }
        /// <summary>
        /// The evolution token travels in the CastId field.
        /// </summary>
        internal long SubmitEvolution(CommandKind kind, int target, long token) { return SubmitCommand(kind, target, false, token); }

        long SubmitCommand(CommandKind kind, int target, bool agree, long castId)
        {
            // The host builds commands against its engine; a client uses the inbox's current
            // snapshot.
            HuntSnapshot snapshot = IsHost && engine != null ? engine.Snapshot : inbox.Current;
            // Returns 0 when not ready. A non-zero sequence only means the command was sent, not
            // that the host accepted it.
            if (snapshot == null || !AdapterReady) { LastMessage = "not-ready"; return 0; }
            HuntPlayer me = snapshot.Find(Me); if (me != null) sequence = Math.Max(sequence, me.LastCommandSequence);
            HuntCommand command = new HuntCommand { Session = snapshot.Session, AuthorityTerm = snapshot.AuthorityTerm, Run = snapshot.Run,
                Round = snapshot.Round, Stage = snapshot.Stage, VoteId = snapshot.VoteId, Sequence = ++sequence, CastId = castId, Kind = kind, TargetActor = target, Agree = agree };
            CommandResult result;
            if (IsHost) { result = ExecuteCommand(Me, command); Broadcast(result.Code); }
            else Send(new HuntPacket { Kind = PacketKind.Command, Command = command }, master);
            return command.Sequence;
        }
        internal CommandResult Native(Func<HuntEngine,double,CommandResult> action)
        {
            // Runs a host-side engine action and broadcasts the result. On a client or a not-ready
            // host it returns a failure without running the action.
            if (!IsHost || engine == null || !AdapterReady) return new CommandResult(false, "host-only-or-not-ready", 0, false);
            CommandResult result = action(engine, PhotonNetwork.Time); Broadcast(result.Code); return result;
        }
    }
}
