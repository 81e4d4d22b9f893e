/*
 * Builds six mod items by cloning native templates and swaps them into loot drops on the master
 * client. Register runs as a coroutine that rescans all loaded Item objects once a second until
 * every prefab slot holds an item the database resolves back to itself. Each scan calls Create,
 * which copies a template onto a hidden persistent shelf, strips or rewires its native behaviour
 * and registers the copy. Kinds 0–2 come from the snowball, 3–4 from the green berry and 5 from
 * the piton item. The Source fields Register records are shared with the HuntPropLoot postfix,
 * which compares spawner drops against them by reference.
 */
using System.Collections;
using HarmonyLib;
using HuntMod.Core;
using PEAKLib.Core;
using PEAKLib.Items;
using UnityEngine;
using Zorro.Core;
using Photon.Pun;
using System.Collections.Generic;

namespace HuntMod.Runtime;

/// Six mod items are cloned from native snowball, green berry and piton templates.
/// The native cold effect is removed from the balls' impact objects.
internal static class HuntPropDefinitions {
    /// <summary>
    /// Indexed by (int)HuntPropKind; a slot stays null until Create succeeds for it and is never
    /// overwritten afterwards.
    /// </summary>
    static readonly Item[] prefabs = new Item[6];
    /// <summary>
    /// One tint per kind, in the same index order as prefabs, used for UI and for painting the
    /// piton.
    /// </summary>
    static readonly Color[] colors = {
        new(.55f,.39f,.59f),new(.82f,.63f,.23f),new(.35f,.65f,.72f),
        new(.53f,.61f,.3f),new(.69f,.66f,.59f),new(.72f,.57f,.36f)
    };
    /// <summary>
    /// Inactive parent created lazily in Create and kept across scene loads, so clones parked under
    /// it stay dormant and persist.
    /// </summary>
    static GameObject shelf;
    static GameObject brittlePitonTemplate;
    /// <summary>
    /// Set on the first call and never cleared, so any later Register call exits immediately.
    /// </summary>
    static bool registering;

    /// <summary>
    /// Native templates found by Register; the loot postfix matches drops against these exact
    /// objects.
    /// </summary>
    internal static Item SnowSource,BerrySource,PitonSource;
    /// <summary>
    /// Returns null both for an out-of-range kind and for a slot not yet filled.
    /// </summary>
    internal static Item Prefab(HuntPropKind kind) { int index=(int)kind; return index<0||index>=prefabs.Length?null:prefabs[index]; }
    /// <summary>
    /// True only if every slot is filled and looking up its itemID returns that same object; one
    /// null slot or an ID resolving to another item makes it false.
    /// </summary>
    internal static bool Ready { get { foreach(Item item in prefabs) if(item==null||!ItemDatabase.TryGetItem(item.itemID,out Item found)||found!=item) return false; return true; } }

    /// <summary>
    /// For example "Green Crisp-Berry" becomes "greencrispberry"; null becomes an empty string.
    /// </summary>
    static string Normalize(string text) => (text??"").ToLowerInvariant().Replace(" ","").Replace("_","").Replace("-","");

    /// <summary>
    /// Accepts only an item named ClimbingSpike whose hammered prefab has a ClimbHandle somewhere
    /// below it, inactive children included.
    /// </summary>
    static bool IsNativeSpikeSource(Item candidate) {
        if(candidate==null||candidate.name!="ClimbingSpike") return false;
        ClimbingSpikeComponent spike=candidate.GetComponentInChildren<ClimbingSpikeComponent>(true);
        return spike!=null&&spike.hammeredVersionPrefab!=null&&spike.hammeredVersionPrefab.GetComponentInChildren<ClimbHandle>(true)!=null;
    }

    /// <summary>
    /// Returns the first loaded ShittyPiton with this exact object name, a PhotonView on the same
    /// object and a ClimbHandle below it, or null when none qualifies.
    /// </summary>
    static GameObject FindBrittlePitonTemplate() {
        foreach(ShittyPiton piton in Resources.FindObjectsOfTypeAll<ShittyPiton>()) {
            if(piton==null||piton.gameObject.name!="ClimbingSpikeHammered_Shitty"||piton.GetComponent<PhotonView>()==null||piton.GetComponentInChildren<ClimbHandle>(true)==null) continue;
            return piton.gameObject;
        }
        return null;
    }

    /// <summary>
    /// Loops until Ready, waiting one real-time second between passes; each pass fills whatever
    /// slots its templates allow, so slots can fill over several passes.
    /// </summary>
    internal static IEnumerator Register(BepInEx.BepInPlugin metadata) {
        if(registering) yield break;
        registering=true;
        float nextNoteAt=0;
        while(!Ready) {
            try {
                // Candidates are found afresh on every pass; only the Source fields and filled
                // slots persist between passes.
                Item snow=null,berry=null,beans=null,pitonSource=null;
                foreach(Item item in Resources.FindObjectsOfTypeAll<Item>()) {
                    // Skips the mod's own clones so they can never be picked as templates.
                    if(item==null||item.GetComponent<HuntPropMarker>()!=null) continue;
                    bool native=ItemDatabase.TryGetItem(item.itemID,out Item registered)&&registered==item;
                    // Items absent from the database are still considered if named ClimbingSpike,
                    // so the piton source may be unregistered while the other three must be
                    // registered.
                    if(!native&&item.name!="ClimbingSpike") continue;
                    string text=Normalize(item.name+" "+(item.UIData==null?"":item.UIData.itemName));
                    // The snowball source is the first native item with both Snowball and
                    // Breakable components.
                    if(native&&snow==null&&item.GetComponentInChildren<Snowball>(true)!=null&&item.GetComponentInChildren<Breakable>(true)!=null) snow=item;
                    // Beans and berry keep the last match in the scan, since neither checks for an
                    // earlier one.
                    if(native&&text.Contains("magicbean")) beans=item;
                    if(native&&(text.Contains("crispberry")||text.Contains("berry"))&&text.Contains("green")) berry=item;
                    if(pitonSource==null&&IsNativeSpikeSource(item)) pitonSource=item;
                }
                brittlePitonTemplate=FindBrittlePitonTemplate();
                // If no beans are found, beanDiameter stays 0. Balls and medicines then wait, while the
                // piton does not need a scale.
                float beanDiameter=beans==null?0:HuntHerbalModel.WorldDiameter(beans);
                if(snow!=null) SnowSource=snow;
                if(berry!=null) BerrySource=berry;
                if(pitonSource!=null) PitonSource=pitonSource;
                // Slots 0–2 use the snowball, 3–4 the berry, and 5 the piton item, but only once a
                // brittle placed model has also been found.
                for(int index=0;index<6;index++) {
                    if(prefabs[index]!=null) continue;
                    HuntPropKind kind=(HuntPropKind)index;
                    Item source=index<3?snow:index<5?berry:brittlePitonTemplate==null?null:pitonSource;
                    // Slot 5 needs no bean scale; the others are skipped while beanDiameter is
                    // 0.001 or less.
                    if(source==null||(index==5?false:beanDiameter<=.001f)) continue;
                    prefabs[index]=Create(source,kind,beanDiameter,metadata);
                }
                // Throttled to one note per ten real-time seconds so the once-a-second loop does
                // not flood the log.
                if(!Ready&&Time.unscaledTime>=nextNoteAt) {
                    nextNoteAt=Time.unscaledTime+10;
                    if(HuntApi.Plugin!=null) HuntApi.Plugin.Note("[hunt-prop] waiting native templates: snowball="+(snow!=null)+", green crispberry="+(berry!=null)+", magic bean="+(beans!=null)+", piton item="+(pitonSource!=null)+", brittle placed model="+(brittlePitonTemplate!=null));
                }
            } catch(System.Exception exception) {
                // An exception from a pass is only noted, on the same ten-second throttle; the
                // loop keeps retrying.
                if(Time.unscaledTime>=nextNoteAt) { nextNoteAt=Time.unscaledTime+10; if(HuntApi.Plugin!=null) HuntApi.Plugin.Note("[hunt-prop] registration waiting: "+exception.Message); }
            }
            if(Ready) break;
            // Real-time wait, so a paused or zero timeScale does not stall registration.
            yield return new WaitForSecondsRealtime(1);
        }
        if(HuntApi.Plugin!=null) HuntApi.Plugin.Note("[hunt-prop] registered three effect balls, two medicines and six-second piton");
    }

    /// <summary>
    /// Creates the clone for one kind; on success the item is registered with PEAKLib and returned.
    /// </summary>
    static Item Create(Item source,HuntPropKind kind,float diameter,BepInEx.BepInPlugin metadata) {
        if(shelf==null) {
            shelf=new GameObject("HuntMod_PropTemplates");
            shelf.SetActive(false);
            Object.DontDestroyOnLoad(shelf);
        }
        // Parenting to the inactive shelf keeps the copy inactive in the hierarchy while it is
        // edited.
        GameObject copy=Object.Instantiate(source.gameObject,shelf.transform);
        copy.name="HuntMod_"+kind;
        GameObject placed=null;
        // On failure the copy and any placed copy are destroyed and the exception rethrown,
        // leaving the slot empty for the next pass.
        try {
            Item item=copy.GetComponent<Item>();
            Color color=colors[(int)kind];
            item.UIData=HuntItemVisuals.Ui(source,PropRules.Name(kind),color);
            copy.AddComponent<HuntPropMarker>().Kind=kind;
            // Any LootData on the copy is removed before the kind-specific changes.
            foreach(LootData loot in copy.GetComponentsInChildren<LootData>(true)) Object.DestroyImmediate(loot);
            if(kind==HuntPropKind.BrittlePiton) {
                ClimbingSpikeComponent originalSpike=copy.GetComponentInChildren<ClimbingSpikeComponent>(true);
                GameObject nativePlaced=originalSpike.hammeredVersionPrefab;
                // Falls back to the scanned brittle template when the item's own hammered prefab
                // has no ShittyPiton.
                if(nativePlaced.GetComponentInChildren<ShittyPiton>(true)==null) nativePlaced=brittlePitonTemplate;
                if(nativePlaced==null) throw new System.InvalidOperationException("Native brittle piton placement model missing");
                placed=Object.Instantiate(nativePlaced,shelf.transform);
                placed.name="HuntMod_SixSecondPitonPlaced";
                ShittyPiton nativePiton=placed.GetComponentInChildren<ShittyPiton>(true);
                if(nativePiton==null) throw new System.InvalidOperationException("Native piton animation missing");
                // The native ShittyPiton is disabled and handed, together with the handle, to
                // HuntPitonLife.
                nativePiton.enabled=false;
                HuntPitonLife life=placed.AddComponent<HuntPitonLife>();
                life.Handle=placed.GetComponentInChildren<ClimbHandle>(true);
                life.NativePiton=nativePiton;
                if(placed.GetComponent<PhotonView>()==null) throw new System.InvalidOperationException("Native placed piton PhotonView missing");
                // Registered under the "0_Items/" prefix before the copy's spike is pointed at it,
                // so the placed piton can be network-instantiated.
                NetworkPrefabManager.RegisterNetworkPrefab(ModDefinition.GetOrCreate(metadata),"0_Items/",placed);
                // Only the copy's spike is redirected, because originalSpike was read from the
                // copy.
                originalSpike.hammeredVersionPrefab=placed;
                HuntItemVisuals.Paint(copy,color);
                HuntItemVisuals.Paint(placed,color);
            } else {
                // Native use actions, collision modifiers, snowball logic and scale syncing are
                // removed from ball and medicine copies.
                foreach(ItemActionBase action in copy.GetComponentsInChildren<ItemActionBase>(true)) Object.DestroyImmediate(action);
                foreach(CollisionModifier modifier in copy.GetComponentsInChildren<CollisionModifier>(true)) Object.DestroyImmediate(modifier);
                foreach(Snowball snow in copy.GetComponentsInChildren<Snowball>(true)) Object.DestroyImmediate(snow);
                foreach(ItemScaleSyncer syncer in copy.GetComponentsInChildren<ItemScaleSyncer>(true)) Object.DestroyImmediate(syncer);
                // Makes the copy a single-use item with a one-second use and no tags.
                item.itemTags=0;item.totalUses=1;item.usingTimePrimary=1;item.showUseProgress=true;
                ItemCooking cooking=item.GetComponent<ItemCooking>();
                if(cooking!=null) { NativePropBindings.DisableCooking(cooking); cooking.ignoreDefaultCookBehavior=true;cooking.ignoreDefaultPoisonBehavior=true;cooking.additionalCookingBehaviors=new AdditionalCookingBehavior[0]; }
                // Balls are 0.45 of the bean diameter and medicines a third; a 0.2 bean gives a
                // 0.09 ball and a pill of about 0.067.
                float visibleDiameter=diameter*(PropRules.Ball(kind)?.45f:1f/3);
                HuntHerbalModel.Build(item,visibleDiameter,kind);
                item.UIData.icon=HuntHerbalModel.Icon(kind);
                if(PropRules.Ball(kind)) {
                    item.UIData.hasMainInteract=item.UIData.hasSecondInteract=false;
                    item.canUseOnFriend=false;
                    Breakable breakable=copy.GetComponentInChildren<Breakable>(true);
                    if(breakable!=null) {
                        float originalThreshold=breakable.minBreakVelocity;
                        // Keep the native impact visuals; only raise the threshold so an
                        // ordinary held/dropped ball is not shattered the instant it is spawned.
                        breakable.minBreakVelocity=NativeBallCollision.BreakVelocity;
                        List<GameObject> impactPrefabs=new List<GameObject>();
                        // Each impact prefab is cloned onto the shelf, so zeroing its cold AOE
                        // leaves the native snowball's prefab untouched; other status types keep
                        // their amounts.
                        foreach(GameObject nativeImpact in breakable.instantiateNonItemOnBreak) {
                            if(nativeImpact==null) continue;
                            GameObject impact=Object.Instantiate(nativeImpact,shelf.transform);
                            impact.name="HuntMod_"+kind+"_"+nativeImpact.name;
                            foreach(AOE aoe in impact.GetComponentsInChildren<AOE>(true)) if(aoe.statusType==CharacterAfflictions.STATUSTYPE.Cold) aoe.statusAmount=0;
                            impactPrefabs.Add(impact);
                        }
                        breakable.instantiateNonItemOnBreak=impactPrefabs;
                        HuntItemLog.Info("[hunt-ball] "+kind+" minBreakVelocity="+originalThreshold+" -> "+breakable.minBreakVelocity+"; original visuals retained; native cold removed");
                    }
                    HuntBallFlight flight=copy.AddComponent<HuntBallFlight>();
                    flight.Item=item;flight.Kind=kind;flight.Radius=visibleDiameter*.5f;
                    // Ratio of the new visible size to the source's; a 0.09 ball from a 0.3
                    // snowball gives 0.3, and Max guards against dividing by zero.
                    flight.BreakScale=visibleDiameter/Mathf.Max(.001f,HuntHerbalModel.VisibleWorldDiameter(source));
                } else {
                    // Medicines lose every Breakable so they cannot shatter.
                    foreach(Breakable breakable in copy.GetComponentsInChildren<Breakable>(true)) Object.DestroyImmediate(breakable);
                    item.UIData.hasMainInteract=item.UIData.hasSecondInteract=true;
                    item.UIData.mainInteractPrompt="服用";item.UIData.secondaryInteractPrompt="喂队友";
                    item.canUseOnFriend=true;item.mustUseOnFriend=false;
                    // Consumption happens when the cast finishes, and the mod medicine action runs
                    // once it is consumed.
                    Action_Consume consume=copy.AddComponent<Action_Consume>();consume.OnCastFinished=true;
                    Action_HuntMedicine use=copy.AddComponent<Action_HuntMedicine>();use.OnConsumed=true;
                }
                // Rebuilds the item's cached action and component arrays after the additions and
                // immediate removals above.
                NativePropBindings.RefreshComponents(item);
            }
            new ItemContent(item).Register(ModDefinition.GetOrCreate(metadata));
            return item;
        } catch { Object.Destroy(copy); if(placed!=null) Object.Destroy(placed); throw; }
    }

    /// <summary>
    /// Network-instantiates a prefab 1.4 units along the look direction and 0.4 up from the local
    /// character's center. It returns false unless this is the running master client with a live,
    /// non-warping character, a registered prefab and a non-trivial look direction, and also when
    /// the spawn throws.
    /// </summary>
    internal static bool SpawnForHost(HuntPropKind kind) {
        if(!PhotonNetwork.IsMasterClient||!HuntPropRuntime.Running) return false;
        Item item=Prefab(kind);Character character=Character.localCharacter;
        if(item==null||character==null||character.data==null||character.data.dead||character.warping||!ItemDatabase.TryGetItem(item.itemID,out Item registered)||registered!=item) return false;
        Vector3 direction=character.data.lookDirection;
        if(direction.sqrMagnitude<.1f) return false;
        try { return PhotonNetwork.Instantiate("0_Items/"+item.name,character.Center+direction.normalized*1.4f+Vector3.up*.4f,Quaternion.identity,0)!=null; }
        catch(System.Exception exception){ if(HuntApi.Plugin!=null) HuntApi.Plugin.Note("[hunt-prop] test spawn failed: "+exception.Message); return false; }
    }
}

/// Replaces native drops with mod items after vanilla's filtering. Crates get
/// native items back in place of mod items and keep their snowballs, berries and cannon source.
[HarmonyPatch(typeof(Spawner),"GetObjectsToSpawn")] internal static class HuntPropLoot {
    /// <summary>
    /// Skips non-master clients, a stopped runtime, RespawnChest spawners and null results.
    /// </summary>
    static void Postfix(Spawner __instance,ref List<GameObject> __result) {
        if(!PhotonNetwork.IsMasterClient||!HuntPropRuntime.Running||__instance is RespawnChest||__result==null) return;
        // Crates (Luggage) first get a filtered list where blocked mod items become their native
        // counterpart, or are dropped when that counterpart is null.
        bool crate=__instance is Luggage;
        if(crate) {
            List<GameObject> filtered=new List<GameObject>();
            foreach(GameObject drop in __result) {
                Item item=drop==null?null:drop.GetComponent<Item>();
                if(BlockedCrateItem(item,out Item replacement)) {
                    if(replacement!=null) filtered.Add(replacement.gameObject);
                } else filtered.Add(drop);
            }
            __result=filtered;
        }
        List<GameObject> list=null;
        for(int index=0;index<__result.Count;index++) {
            GameObject dropObject=__result[index];
            Item item=dropObject==null?null:dropObject.GetComponent<Item>();
            // In crates the native snowball, berry and cannon source are left as they are, so only
            // the regression source can still be swapped there.
            if(item==null||(crate&&(item==HuntPropDefinitions.SnowSource||item==HuntPropDefinitions.BerrySource||item==HuntSpecialDefinitions.Source(HuntSpecialKind.Cannon))))
                continue;
            Item replacement=null;
            if(item==HuntSpecialDefinitions.Source(HuntSpecialKind.Cannon)) replacement=HuntSpecialDefinitions.Prefab(HuntSpecialKind.Cannon);
            else if(item==HuntSpecialDefinitions.Source(HuntSpecialKind.Regression)) replacement=HuntSpecialDefinitions.Prefab(HuntSpecialKind.Regression);
            if(replacement!=null) {
                // Copy-on-write: a new list is created only on the first replacement, so an
                // unchanged result keeps the list it arrived with.
                list??=new List<GameObject>(__result);
                list[index]=replacement.gameObject;
                continue;
            }
            HuntPropKind kind;
            // Integer Random.Range excludes the upper bound, so each ball kind has a one-in-three
            // chance and each pill one in two.
            if(item==HuntPropDefinitions.SnowSource) kind=(HuntPropKind)Random.Range(0,3);
            else if(item==HuntPropDefinitions.BerrySource) kind=Random.Range(0,2)==0?HuntPropKind.RecoveryPill:HuntPropKind.StonePill;
            else if(item==HuntPropDefinitions.PitonSource) kind=HuntPropKind.BrittlePiton;
            else continue;
            Item replacementItem=HuntPropDefinitions.Prefab(kind);
            // A prefab not yet registered leaves the native drop in place.
            if(replacementItem==null||!ItemDatabase.TryGetItem(replacementItem.itemID,out Item registered)||registered!=replacementItem) continue;
            list??=new List<GameObject>(__result);
            list[index]=replacementItem.gameObject;
        }
        if(list!=null) __result=list;
    }
    /// <summary>
    /// Returns true for mod items that crates must not hold. native gets the item to put back, and
    /// a null native removes the drop in Postfix.
    /// </summary>
    static bool BlockedCrateItem(Item item,out Item native) {
        native=null;if(item==null) return false;
        // The three balls and both pills; the piton is absent, so crates keep it.
        HuntPropKind[] props={HuntPropKind.PoisonBall,HuntPropKind.SoilBall,HuntPropKind.IceBall,HuntPropKind.RecoveryPill,HuntPropKind.StonePill};
        foreach(HuntPropKind kind in props) {
            if(item!=HuntPropDefinitions.Prefab(kind)) continue;
            native=kind==HuntPropKind.RecoveryPill||kind==HuntPropKind.StonePill?HuntPropDefinitions.BerrySource:HuntPropDefinitions.SnowSource;
            return true;
        }
        // The knife and dart map to database IDs 173 and 70; native holds whatever TryGetItem
        // outputs for them.
        if(item==HuntWeaponDefinitions.Prefab(HuntWeapon.Knife)) { ItemDatabase.TryGetItem(173,out native); return true; }
        if(item==HuntWeaponDefinitions.Prefab(HuntWeapon.Dart)) { ItemDatabase.TryGetItem(70,out native); return true; }
        if(item==HuntSpecialDefinitions.Prefab(HuntSpecialKind.Cannon)) { native=HuntSpecialDefinitions.Source(HuntSpecialKind.Cannon); return true; }
        return false;
    }
}
