// Stand-in only (no counterpart in the host game): the world actions of items, props and boxes —
// holding and using an item, throwing a ball at a player, placing and hanging on a piton, lighting a
// placed cannon, opening luggage and statues and running a spawner — each through the game method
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
}
