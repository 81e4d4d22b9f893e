// Stand-in for Photon PUN 2 / Realtime / ExitGames as src/Runtime uses them (PhotonNetwork, PhotonView, PunRPC,
// RpcTarget, PhotonMessageInfo, MonoBehaviourPun(Callbacks), Player, Room, RaiseEventOptions, ReceiverGroup,
// IOnEventCallback, EventData, SendOptions): one process, no network. The local client sits in a room that
// PhotonStandIn sets up; outgoing events and RPCs are recorded for tests, the local share of them runs at once, and
// PhotonStandIn plays remote peers by delivering their events and RPCs. Not Photon.
// Inside Photon.Pun, Photon's Player is always written in full: the game's own global Player would win otherwise.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public int Sender { get; set; }
        public object CustomData { get; set; }
        public override string ToString() => "Event " + Code + " from " + Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
    }
}

namespace Photon.Realtime
{
    public interface IOnEventCallback { void OnEvent(EventData photonEvent); }
    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnMasterClientSwitched(Player newMasterClient);
    }
    public interface IMatchmakingCallbacks { void OnJoinedRoom(); void OnLeftRoom(); }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public ReceiverGroup Receivers;
        public int[] TargetActors;
    }

    public class Player
    {
        public int ActorNumber { get; }
        public string NickName { get; set; }
        public bool IsLocal { get; }
        public bool IsInactive { get; internal set; }
        public bool IsMasterClient => Photon.Pun.PhotonNetwork.CurrentRoom != null && Photon.Pun.PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;
        internal Player(int actorNumber, string nickName, bool isLocal) { ActorNumber = actorNumber; NickName = nickName; IsLocal = isLocal; }
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'" + (IsMasterClient ? "(master)" : "");
    }

    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int MasterClientId { get; internal set; }
        public int PlayerCount => Players.Count;
        internal Room(string name) { Name = name; }
    }
}

namespace Photon.Pun
{
    [AttributeUsage(AttributeTargets.Method)] public class PunRPC : Attribute { }

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    public struct PhotonMessageInfo
    {
        public Photon.Realtime.Player Sender { get; }
        public PhotonView photonView { get; }
        public double SentServerTime { get; }
        public PhotonMessageInfo(Photon.Realtime.Player player, double sentServerTime, PhotonView view) { Sender = player; SentServerTime = sentServerTime; photonView = view; }
    }

    /// <summary>ViewIDs are registered while set and alive; OwnerActorNr is settable in the stand-in (0 = room object).</summary>
    public class PhotonView : MonoBehaviour
    {
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        [StandInState] int viewId;
        public int OwnerActorNr { get; set; }
        public int ViewID
        {
            get => viewId;
            set
            {
                if (viewId == value) return;
                if (viewId > 0 && views.TryGetValue(viewId, out PhotonView v) && ReferenceEquals(v, this)) views.Remove(viewId);
                viewId = value;
                if (value > 0 && !destroyed) views[value] = this;
            }
        }
        public Photon.Realtime.Player Owner => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.Players.TryGetValue(OwnerActorNr, out Photon.Realtime.Player p) ? p : null;
        public bool IsRoomView => OwnerActorNr == 0;
        /// <summary>Owned by the local actor, or a room object while the local client is master; always true out of a room.</summary>
        public bool IsMine => !PhotonNetwork.InRoom || (OwnerActorNr == 0 ? PhotonNetwork.IsMasterClient : PhotonNetwork.LocalPlayer != null && OwnerActorNr == PhotonNetwork.LocalPlayer.ActorNumber);
        public static PhotonView Find(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;
        internal static void ClearRegistry() { views.Clear(); }
        internal override void StandInDestroyed() { if (viewId > 0 && views.TryGetValue(viewId, out PhotonView v) && ReferenceEquals(v, this)) views.Remove(viewId); }

        /// <summary>Recorded; runs here at once when the target includes this client (All*, MasterClient while master).</summary>
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            // AllViaServer and AllBufferedViaServer run here at once, unlike Photon, where the
            // sender runs them only when the server sends them back. The buffered targets are also
            // not kept for players added later, unlike Photon, which sends buffered RPCs to
            // clients that join the room afterwards.
            bool local = target switch
            {
                RpcTarget.All or RpcTarget.AllBuffered or RpcTarget.AllViaServer or RpcTarget.AllBufferedViaServer => true,
                RpcTarget.MasterClient => PhotonNetwork.IsMasterClient,
                _ => false
            };
            PhotonStandIn.SentRpcs.Add(new PhotonStandIn.SentRpc(this, methodName, target, null, parameters, local));
            if (local) PhotonStandIn.Execute(this, methodName, parameters, PhotonNetwork.LocalPlayer);
        }
        /// <summary>Recorded; runs here at once when targetPlayer is the local player.</summary>
        public void RPC(string methodName, Photon.Realtime.Player targetPlayer, params object[] parameters)
        {
            bool local = targetPlayer != null && targetPlayer.IsLocal;
            PhotonStandIn.SentRpcs.Add(new PhotonStandIn.SentRpc(this, methodName, null, targetPlayer, parameters, local));
            if (local) PhotonStandIn.Execute(this, methodName, parameters, PhotonNetwork.LocalPlayer);
        }
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [StandInState] PhotonView cached;
        public PhotonView photonView { get { if (cached == null) cached = GetComponent<PhotonView>(); return cached; } }
    }

    /// <summary>A callback target of PhotonNetwork while enabled.</summary>
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IInRoomCallbacks, IMatchmakingCallbacks
    {
        public virtual void OnEnable() { PhotonNetwork.AddCallbackTarget(this); }
        public virtual void OnDisable() { PhotonNetwork.RemoveCallbackTarget(this); }
        public virtual void OnPlayerEnteredRoom(Photon.Realtime.Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Photon.Realtime.Player otherPlayer) { }
        public virtual void OnMasterClientSwitched(Photon.Realtime.Player newMasterClient) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnLeftRoom() { }
    }

    public static class PhotonNetwork
    {
        internal static Room room;
        internal static Photon.Realtime.Player local;
        internal static readonly List<object> targets = new List<object>();
        internal static int nextViewSerial;

        public static bool InRoom => room != null;
        public static Room CurrentRoom => room;
        public static Photon.Realtime.Player LocalPlayer => local;
        public static Photon.Realtime.Player MasterClient => room != null && room.Players.TryGetValue(room.MasterClientId, out Photon.Realtime.Player p) ? p : null;
        public static bool IsMasterClient => room != null && local != null && room.MasterClientId == local.ActorNumber;
        public static Photon.Realtime.Player[] PlayerList => room == null ? new Photon.Realtime.Player[0] : room.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Photon.Realtime.Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        /// <summary>The frame driver's real-time clock in seconds (Time.realtimeSinceStartup, kept as a double).</summary>
        public static double Time => StandInFrames.clock;

        public static void AddCallbackTarget(object target) { if (target != null && !targets.Contains(target)) targets.Add(target); }
        public static void RemoveCallbackTarget(object target) { targets.Remove(target); }

        /// <summary>Recorded in PhotonStandIn.SentEvents; delivered here at once when the receivers include this client.</summary>
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            // Only the room check is made here, unlike Photon, which also refuses event codes of
            // 200 and above and returns false for them.
            if (!InRoom) return false;
            RaiseEventOptions o = raiseEventOptions ?? RaiseEventOptions.Default;
            int[] to = o.TargetActors == null ? null : (int[])o.TargetActors.Clone();
            bool self = to != null ? to.Contains(local.ActorNumber) : o.Receivers == ReceiverGroup.All || o.Receivers == ReceiverGroup.MasterClient && IsMasterClient;
            PhotonStandIn.SentEvents.Add(new PhotonStandIn.SentEvent(eventCode, eventContent, o.Receivers, to, sendOptions.Reliability, Time));
            // The local copy is delivered before RaiseEvent returns, unlike Photon, where the
            // sender's own copy comes back through the server on a later dispatch.
            if (self) PhotonStandIn.DeliverEvent(local.ActorNumber, eventCode, eventContent);
            return true;
        }

        /// <summary>Clones the prefab registered under prefabName; its PhotonViews get fresh IDs owned by the local actor.</summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => PhotonStandIn.Spawn(prefabName, position, rotation, local == null ? 0 : local.ActorNumber);
        /// <summary>As Instantiate, but the views belong to the room (OwnerActorNr 0).</summary>
        public static GameObject InstantiateItemRoom(string prefabName, Vector3 position, Quaternion rotation, bool unknown)
            => PhotonStandIn.Spawn(prefabName, position, rotation, 0);
        /// <summary>
        /// The group and data arguments are ignored here, unlike Photon, which passes data to the
        /// new views as InstantiationData. There is also no master-client check, so any client
        /// spawns a room object here, while Photon returns null unless the caller is the master
        /// client.
        /// </summary>
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => PhotonStandIn.Spawn(prefabName, position, rotation, 0);
        /// <summary>Recorded in PhotonStandIn.Destroyed, then destroyed here.</summary>
        public static void Destroy(GameObject targetGo)
        {
            // Any GameObject is destroyed here, whoever owns it and whether or not it has a
            // PhotonView. Photon refuses to destroy a networked object unless the local client
            // owns it or is the master client.
            if (targetGo == null) return;
            PhotonStandIn.Destroyed.Add(targetGo.name);
            UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>Stand-in only: the prefab registry Instantiate reads (same dictionary as PhotonStandIn.Prefabs).</summary>
        public static Dictionary<string, GameObject> PrefabPool => PhotonStandIn.Prefabs;
        /// <summary>Stand-in only: makes the prefab instantiable under that name.</summary>
        public static void RegisterPrefab(string prefabName, GameObject prefab) => PhotonStandIn.RegisterPrefab(prefabName, prefab);

        internal static void StandInReset()
        {
            room = null; local = null; targets.Clear(); nextViewSerial = 0;
            PhotonView.ClearRegistry();
            PhotonStandIn.Prefabs.Clear(); PhotonStandIn.SentEvents.Clear(); PhotonStandIn.SentRpcs.Clear(); PhotonStandIn.Destroyed.Clear(); PhotonStandIn.Spawned.Clear();
        }
    }

    /// <summary>
    /// Stand-in only: sets up the room, plays the remote peers and keeps what the local client sent.
    /// StandInFrames.Reset clears all of it.
    /// </summary>
    public static class PhotonStandIn
    {
        public sealed class SentEvent
        {
            public byte Code { get; }
            public object Content { get; }
            public ReceiverGroup Receivers { get; }
            /// <summary>The TargetActors given, or null when Receivers was used.</summary>
            public int[] TargetActors { get; }
            public bool Reliable { get; }
            public double Time { get; }
            internal SentEvent(byte code, object content, ReceiverGroup receivers, int[] targets, bool reliable, double time) { Code = code; Content = content; Receivers = receivers; TargetActors = targets; Reliable = reliable; Time = time; }
            /// <summary>Whether a client with that actor number receives it.</summary>
            public bool Reaches(int actor) => TargetActors != null ? TargetActors.Contains(actor)
                : Receivers == ReceiverGroup.All || Receivers == ReceiverGroup.Others && actor != PhotonNetwork.LocalPlayer?.ActorNumber
                  || Receivers == ReceiverGroup.MasterClient && actor == PhotonNetwork.CurrentRoom?.MasterClientId;
            public override string ToString() => "event " + Code + " to " + (TargetActors != null ? "[" + string.Join(",", TargetActors) + "]" : Receivers.ToString());
        }
        public sealed class SentRpc
        {
            public PhotonView View { get; }
            public int ViewID { get; }
            public string Method { get; }
            /// <summary>The RpcTarget, or null when sent to one player.</summary>
            public RpcTarget? Target { get; }
            public Photon.Realtime.Player TargetPlayer { get; }
            public object[] Args { get; }
            public bool RanLocally { get; }
            internal SentRpc(PhotonView view, string method, RpcTarget? target, Photon.Realtime.Player player, object[] args, bool local) { View = view; ViewID = view.ViewID; Method = method; Target = target; TargetPlayer = player; Args = args ?? new object[0]; RanLocally = local; }
            public override string ToString() => Method + " on view " + ViewID + " to " + (Target?.ToString() ?? TargetPlayer?.ToString());
        }

        public static readonly List<SentEvent> SentEvents = new List<SentEvent>();
        public static readonly List<SentRpc> SentRpcs = new List<SentRpc>();
        /// <summary>Names of the objects passed to PhotonNetwork.Destroy.</summary>
        public static readonly List<string> Destroyed = new List<string>();
        /// <summary>Every object PhotonNetwork.Instantiate* made, with the prefab name asked for.</summary>
        public static readonly List<(string prefabName, GameObject spawned)> Spawned = new List<(string, GameObject)>();
        public static readonly Dictionary<string, GameObject> Prefabs = new Dictionary<string, GameObject>();

        public static void RegisterPrefab(string prefabName, GameObject prefab)
        {
            if (string.IsNullOrEmpty(prefabName) || prefab == null) throw new ArgumentException("RegisterPrefab needs a name and a prefab");
            Prefabs[prefabName] = prefab;
        }

        /// <summary>Joins a new room as actor 1, master client. Callback targets get OnJoinedRoom.</summary>
        public static Photon.Realtime.Player CreateRoom(string localNickName = "Local", string roomName = "StandInRoom")
        {
            PhotonNetwork.room = new Room(roomName);
            PhotonNetwork.local = new Photon.Realtime.Player(1, localNickName, true);
            PhotonNetwork.room.Players[1] = PhotonNetwork.local;
            PhotonNetwork.room.MasterClientId = 1;
            Notify<IMatchmakingCallbacks>(t => t.OnJoinedRoom());
            return PhotonNetwork.local;
        }
        /// <summary>Adds a remote player with the next actor number (2, 3, ...). Callback targets get OnPlayerEnteredRoom.</summary>
        public static Photon.Realtime.Player AddPlayer(string nickName = null)
        {
            Room r = PhotonNetwork.room ?? throw new InvalidOperationException("CreateRoom first");
            int actor = r.Players.Keys.DefaultIfEmpty(0).Max() + 1;
            Photon.Realtime.Player p = new Photon.Realtime.Player(actor, nickName ?? "Player" + actor, false);
            r.Players[actor] = p;
            Notify<IInRoomCallbacks>(t => t.OnPlayerEnteredRoom(p));
            return p;
        }
        /// <summary>Makes that player the master client. Callback targets get OnMasterClientSwitched.</summary>
        public static void SetMaster(int actorNumber)
        {
            Room r = PhotonNetwork.room ?? throw new InvalidOperationException("CreateRoom first");
            if (!r.Players.TryGetValue(actorNumber, out Photon.Realtime.Player p)) throw new ArgumentException("No player " + actorNumber);
            if (r.MasterClientId == actorNumber) return;
            r.MasterClientId = actorNumber;
            Notify<IInRoomCallbacks>(t => t.OnMasterClientSwitched(p));
        }
        /// <summary>A remote player leaves: OnPlayerLeftRoom; if it was the master, the lowest actor left takes over first.</summary>
        public static void RemovePlayer(int actorNumber)
        {
            Room r = PhotonNetwork.room ?? throw new InvalidOperationException("CreateRoom first");
            if (!r.Players.TryGetValue(actorNumber, out Photon.Realtime.Player p) || p.IsLocal) throw new ArgumentException("No remote player " + actorNumber);
            r.Players.Remove(actorNumber); p.IsInactive = true;
            if (r.MasterClientId == actorNumber)
            {
                r.MasterClientId = r.Players.Keys.Min();
                Photon.Realtime.Player m = r.Players[r.MasterClientId];
                Notify<IInRoomCallbacks>(t => t.OnMasterClientSwitched(m));
            }
            Notify<IInRoomCallbacks>(t => t.OnPlayerLeftRoom(p));
        }
        /// <summary>The local client leaves the room: OnLeftRoom, then no room and no local player.</summary>
        public static void LeaveRoom()
        {
            if (PhotonNetwork.room == null) return;
            Notify<IMatchmakingCallbacks>(t => t.OnLeftRoom());
            PhotonNetwork.room = null; PhotonNetwork.local = null;
        }

        /// <summary>An event arrives from that actor: every IOnEventCallback target gets OnEvent.</summary>
        public static void DeliverEvent(int fromActor, byte code, object content)
        {
            var data = new EventData { Code = code, Sender = fromActor, CustomData = content };
            Notify<IOnEventCallback>(t => t.OnEvent(data));
        }
        /// <summary>An RPC arrives from that actor for the view with that ID; runs its [PunRPC] methods here.</summary>
        public static void DeliverRpc(int fromActor, int viewID, string methodName, params object[] args)
        {
            PhotonView view = PhotonView.Find(viewID) ?? throw new ArgumentException("No PhotonView " + viewID);
            Photon.Realtime.Player sender = PhotonNetwork.room != null && PhotonNetwork.room.Players.TryGetValue(fromActor, out Photon.Realtime.Player p) ? p : null;
            Execute(view, methodName, args, sender);
        }

        static void Notify<T>(Action<T> call)
        {
            foreach (object t in PhotonNetwork.targets.ToArray())
                if (t is T x && PhotonNetwork.targets.Contains(t))
                {
                    try { call(x); } catch (Exception e) { StandInFrames.Fail(e); }
                }
        }

        static readonly Dictionary<(Type, string), MethodInfo[]> rpcMethods = new Dictionary<(Type, string), MethodInfo[]>();
        static MethodInfo[] RpcMethods(Type type, string name)
        {
            if (rpcMethods.TryGetValue((type, name), out MethodInfo[] found)) return found;
            var list = new List<MethodInfo>();
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                list.AddRange(t.GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == name && m.IsDefined(typeof(PunRPC), true)));
            return rpcMethods[(type, name)] = list.ToArray();
        }
        static bool Fits(ParameterInfo[] ps, object[] args, out bool withInfo)
        {
            withInfo = ps.Length == args.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo);
            if (ps.Length != args.Length && !withInfo) return false;
            for (int i = 0; i < args.Length; i++)
            {
                Type pt = ps[i].ParameterType;
                if (args[i] == null ? pt.IsValueType && Nullable.GetUnderlyingType(pt) == null : !pt.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }
        /// <summary>Runs the [PunRPC] methods of that name on the view's GameObject whose parameters fit the arguments.</summary>
        internal static void Execute(PhotonView view, string methodName, object[] args, Photon.Realtime.Player sender)
        {
            args ??= new object[0];
            if (view == null || view.gameObject == null) { StandInFrames.Fail(new InvalidOperationException("RPC " + methodName + " on a destroyed PhotonView")); return; }
            var info = new PhotonMessageInfo(sender, PhotonNetwork.Time, view);
            bool ran = false;
            foreach (MonoBehaviour mb in view.gameObject.GetComponents<MonoBehaviour>())
                foreach (MethodInfo m in RpcMethods(mb.GetType(), methodName))
                {
                    if (!Fits(m.GetParameters(), args, out bool withInfo)) continue;
                    ran = true;
                    object[] call = withInfo ? args.Concat(new object[] { info }).ToArray() : args;
                    try { m.Invoke(m.IsStatic ? null : mb, call); }
                    catch (TargetInvocationException e) { StandInFrames.Fail(e.InnerException ?? e); }
                }
            if (!ran) StandInFrames.Fail(new MissingMethodException("RPC method '" + methodName + "(" + string.Join(", ", args.Select(a => a?.GetType().Name ?? "null")) + ")' not found on object with PhotonView " + view.ViewID));
        }

        internal static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, int owner)
        {
            if (prefabName == null || !Prefabs.TryGetValue(prefabName, out GameObject prefab) || prefab == null)
            {
                StandInFrames.Fail(new ArgumentException("No prefab registered as '" + prefabName + "'"));
                return null;
            }
            // Out of a room this still spawns, with the views owned by actor 0 and IDs counted
            // from 1000. Photon's Instantiate logs an error and returns null when called outside a
            // room, except in offline mode.
            int actor = PhotonNetwork.local == null ? 0 : PhotonNetwork.local.ActorNumber;
            GameObject go = StandInClone.Instantiate(prefab, null, false, position, rotation, copy =>
            {
                PhotonView[] views = copy.GetComponentsInChildren<PhotonView>(true);
                if (views.Length == 0) views = new[] { (PhotonView)StandInObjects.AddQuietly(copy, typeof(PhotonView)) };
                foreach (PhotonView v in views)
                {
                    int id; do id = Math.Max(1, actor) * 1000 + ++PhotonNetwork.nextViewSerial; while (PhotonView.Find(id) != null);
                    v.OwnerActorNr = owner; v.ViewID = id;
                }
            }) as GameObject;
            Spawned.Add((prefabName, go));
            return go;
        }
    }
}
