// Stand-in only (no counterpart in the host game): the world actions of items, props and boxes —
// holding and using an item, feeding it to a teammate, throwing a ball at a player, placing and hanging on a piton, lighting a
// placed cannon (or a remote peer's client asking the host to) and firing its muzzle blast, a remote peer using the regression
// statue, the pause menu and the end screen opening and closing, opening luggage and statues and running a spawner — each through the game method
// the plugin patches.
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

public static partial class StandInWorld
{
    const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

    /// <summary>The newest live item whose name contains that text, or null.</summary>
    public static Item FindItem(string name)
    {
        for (int i = Item.ALL_ITEMS.Count - 1; i >= 0; i--)
            if (Item.ALL_ITEMS[i] != null && Item.ALL_ITEMS[i].gameObject.activeInHierarchy && Item.ALL_ITEMS[i].name.Contains(name)) return Item.ALL_ITEMS[i];
        return null;
    }

    /// <summary>The actor picks the newest item of that name up and holds it in hand.</summary>
    public static void Hold(int actor, string item)
    {
        Item it = FindItem(item); Character ch = Body(actor);
        it.itemState = ItemState.Held; it.holderCharacter = it.trueHolderCharacter = ch; ch.data.currentItem = it;
        if (it.rig != null) it.rig.isKinematic = true;
    }

    /// <summary>The actor holds that item and starts using it (primary: eat; secondary: feed a teammate); the cast runs on in frames.</summary>
    public static void Use(int actor, string item, bool secondary)
    {
        Hold(actor, item); Item it = FindItem(item);
        if (secondary) it.StartUseSecondary(); else it.StartUsePrimary();
    }

    /// <summary>The feeder (a remote peer) holds the newest item of that name and feeds it to the eater: the feed RPC reaches the eater's character.</summary>
    public static void PeerFeed(int feeder, string item, int eater)
    {
        Hold(feeder, item); Photon.Pun.PhotonStandIn.DeliverRpc(feeder, Body(eater).photonView.ViewID, "GetFedItemRPC", FindItem(item).photonView.ViewID);
    }

    /// <summary>The thrower throws the newest item of that name; it flies into the target's body at speed.</summary>
    public static void ThrowAt(string item, int thrower, int target, float speed)
    {
        Item it = FindItem(item);
        it.itemState = ItemState.Ground; it.holderCharacter = it.trueHolderCharacter = null;
        if (it.rig != null) it.rig.isKinematic = false;
        it.SetThrown(Body(thrower), Time.time - 0.5f, 1f);
        Breakable breakable = it.GetComponentInChildren<Breakable>(true);
        typeof(Breakable).GetMethod("OnCollisionEnter", Any).Invoke(breakable, new object[] { new Collision(Body(target).GetComponent<Collider>(), Vector3.forward * speed) });
    }

    /// <summary>The actor hammers the newest piton item of that name into the wall in front of them: its placed version spawns over the network.</summary>
    public static void PlaceSpike(int actor, string item)
    {
        Character ch = Body(actor); ClimbingSpikeComponent spike = FindItem(item).GetComponentInChildren<ClimbingSpikeComponent>(true);
        Photon.Pun.PhotonNetwork.Instantiate(Spawner.ItemFolder + spike.hammeredVersionPrefab.name, ch.Center + ch.data.lookDirection, Quaternion.identity);
    }

    /// <summary>The actor grabs the newest placed handle and hangs on it.</summary>
    public static void Hang(int actor) { ClimbHandle[] handles = Object.FindObjectsOfType<ClimbHandle>(); handles[handles.Length - 1].Hang(Body(actor)); }

    /// <summary>Whoever hangs on the newest placed handle lets go.</summary>
    public static void LetGo() { ClimbHandle[] handles = Object.FindObjectsOfType<ClimbHandle>(); handles[handles.Length - 1].LetGo(); }

    static int boxViews = 7000;

    /// <summary>
    /// A box in the scene at that point (a scout statue when statue; luggage otherwise, an ancient
    /// chest when its name holds "LuggageAncient") or, with spawner, a plain item spawner; items
    /// names the prefabs it holds ("Snowball,Berry_Green" or mod items by their prefab names), one
    /// spawn spot each.
    /// </summary>
    public static void AddBox(string name, bool statue, bool spawner, float x, float y, float z, string items)
    {
        GameObject go = new GameObject(name); go.transform.position = new Vector3(x, y, z);
        go.AddComponent<Photon.Pun.PhotonView>().ViewID = ++boxViews;
        Spawner box = spawner ? go.AddComponent<Spawner>() : statue ? go.AddComponent<RespawnChest>() : go.AddComponent<Luggage>();
        foreach (string item in items.Split(','))
        {
            box.possibleItems.Add(Photon.Pun.PhotonNetwork.PrefabPool[Spawner.ItemFolder + item]);
            GameObject spot = new GameObject("Spot"); spot.transform.SetParent(go.transform, false); box.spawnSpots.Add(spot.transform);
        }
    }

    static Luggage Box(string name) => GameObject.Find(name).GetComponent<Luggage>();

    /// <summary>The actor starts opening that box (its cast runs for its interact time).</summary>
    public static void StartOpen(int actor, string name) => Box(name).Interact(Body(actor));
    /// <summary>The actor's opening cast on that box completes.</summary>
    public static void FinishOpen(int actor, string name) => Box(name).Interact_CastFinished(Body(actor));
    /// <summary>The actor lets go of the opening cast before it completes.</summary>
    public static void CancelOpen(int actor, string name) => Box(name).CancelCast(Body(actor));

    /// <summary>The host's spawner of that name spawns its items at its spots.</summary>
    public static void RunSpawner(string name) { Spawner spawner = GameObject.Find(name).GetComponent<Spawner>(); spawner.SpawnItems(spawner.spawnSpots); }

    /// <summary>The actor sets the held constructable (the cannon) down 2 m ahead: the placed version spawns over the network and the item is used up.</summary>
    public static void PlaceCannon(int actor)
    {
        Character ch = Body(actor); Item it = ch.data.currentItem; Constructable c = it.GetComponentInChildren<Constructable>(true);
        Photon.Pun.PhotonNetwork.Instantiate(c.constructedPrefab.name, ch.Center + ch.data.lookDirection * 2f, Quaternion.identity);
        if (c.currentPreview != null) Object.Destroy(c.currentPreview.gameObject);
        ch.data.currentItem = null; Object.Destroy(it.gameObject);
    }

    static ScoutCannon Cannon() { ScoutCannon[] all = Object.FindObjectsOfType<ScoutCannon>(); return all[all.Length - 1]; }

    /// <summary>The local player lights the newest placed cannon.</summary>
    public static void LightCannon() => Cannon().Light();

    /// <summary>The game fires the muzzle blast of the newest placed cannon.</summary>
    public static void FireCannonMuzzle() => Cannon().GetComponentInChildren<AOE>(true).Explode();

    /// <summary>A remote peer lights the newest placed cannon: its client asks the host by RPC with a signal on the state it holds.</summary>
    public static void PeerLightCannon(int actor)
    {
        HuntMod.Core.HuntSnapshot s = PeerView(actor); HuntMod.Core.HuntPlayer me = s.Find(actor); Photon.Pun.PhotonView view = Cannon().GetComponent<Photon.Pun.PhotonView>();
        double now = Photon.Pun.PhotonNetwork.Time;
        HuntMod.Core.HuntSpecialSignal signal = new HuntMod.Core.HuntSpecialSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round, Stage = s.Stage, StageKey = s.StageKey,
            Kind = HuntMod.Core.SpecialSignalKind.CannonRequest, ViewId = view.ViewID, Actor = actor, BodyView = Body(actor).photonView.ViewID, ReviveVersion = me.ReviveVersion, Operation = System.Guid.NewGuid(), At = now, Due = now };
        Photon.Pun.PhotonStandIn.DeliverRpc(actor, view.ViewID, "HuntCannonRequest", HuntMod.Core.WireCodec.Encode(new HuntMod.Core.HuntPacket { Kind = HuntMod.Core.PacketKind.Special, Special = signal }));
    }

    /// <summary>A rock of terrain at that point, a cube of that size: it stops shots and throws.</summary>
    public static void AddRock(float x, float y, float z, float size)
    {
        GameObject rock = new GameObject("Rock") { layer = LayerMask.NameToLayer("Terrain") }; rock.transform.position = new Vector3(x, y, z);
        rock.AddComponent<BoxCollider>().size = Vector3.one * size;
    }

    /// <summary>
    /// The remote peer holds the newest regression statue and uses it: its client's mod action asks
    /// the host (a special request packet on the state it holds), then the game's consume of the
    /// item reaches the host.
    /// </summary>
    public static void PeerUseRegression(int actor)
    {
        Hold(actor, "ScoutStatue"); Item it = FindItem("ScoutStatue"); Character ch = Body(actor);
        HuntMod.Core.HuntSnapshot s = PeerView(actor); double now = Photon.Pun.PhotonNetwork.Time;
        Deliver(actor, new HuntMod.Core.HuntPacket { Kind = HuntMod.Core.PacketKind.Special, Special = new HuntMod.Core.HuntSpecialSignal { Session = s.Session, AuthorityTerm = s.AuthorityTerm, Run = s.Run, Round = s.Round,
            Stage = s.Stage, StageKey = s.StageKey, Kind = HuntMod.Core.SpecialSignalKind.RegressionRequest, ViewId = it.photonView.ViewID, ItemIdentity = it.data.guid, Actor = actor, BodyView = ch.photonView.ViewID,
            ReviveVersion = s.Find(actor).ReviveVersion, Operation = System.Guid.NewGuid(), At = now, Due = now } });
        it.Consume(ch.photonView.ViewID);
    }

    /// <summary>The local player opens (true) or closes the game's pause menu.</summary>
    public static void SetPaused(bool paused) { GUIManager.InPauseMenu = paused; }

    /// <summary>The game's end screen opens (true) or closes.</summary>
    public static void SetEndScreen(bool open) { GUIManager.instance.endScreen.isOpen = open; }
}
