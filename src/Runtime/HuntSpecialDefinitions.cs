/*
 * Clones two loaded game items, one holding the scout cannon scroll action and one named like a
 * scout effigy, into mod items registered through PEAKLib. The Register coroutine rescans loaded
 * Item assets once per second until both clones are registered in ItemDatabase. Create parents
 * each clone under a hidden persistent shelf, tags it with HuntSpecialMarker and recolours it. For
 * the cannon it also clones and network-registers the placed cannon; otherwise it rebuilds the
 * item as a single-use consumable running Action_HuntRegression. The host can then spawn either
 * item over Photon by kind.
 */
using BepInEx;
using Photon.Pun;
using PEAKLib.Core;
using PEAKLib.Items;
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.SceneManagement;
namespace HuntMod.Runtime {
 public sealed class HuntSpecialMarker:MonoBehaviour { public HuntSpecialKind Kind; }
 static class HuntSpecialDefinitions {
  static GameObject shelf;
  /// <summary>
  /// Both arrays are indexed by (int)kind; Register fills index 0 from the cannon-scroll holder and
  /// index 1 from the effigy.
  /// </summary>
  static readonly Item[] prefabs = new Item[2],sources = new Item[2];
  /// <summary>
  /// Set and never cleared, so every later Register call ends at once.
  /// </summary>
  static bool registering;
  internal static Item Prefab(HuntSpecialKind kind) { return prefabs[(int)kind]; }
  internal static Item Source(HuntSpecialKind kind) { return sources[(int)kind]; }
  /// <summary>
  /// Requires both a marker of the matching kind and the registered prefab's itemID, so an untagged
  /// copy sharing that ID does not count.
  /// </summary>
  internal static bool Is(Item item, HuntSpecialKind kind) {
   HuntSpecialMarker marker=item==null?null:item.GetComponent<HuntSpecialMarker>();Item prefab=Prefab(kind);
   return marker!=null && marker.Kind==kind && prefab!=null && item.itemID==prefab.itemID;
  }
  /// <summary>
  /// True only when both prefabs exist and ItemDatabase maps their IDs back to these exact objects.
  /// </summary>
  internal static bool Ready { get { foreach(Item item in prefabs) { Item registered; if(item==null||!ItemDatabase.TryGetItem(item.itemID,out registered)||registered!=item)return false; } return true; } }
  static Item Create(Item source,HuntSpecialKind kind,BepInPlugin metadata) {
   // The shelf is inactive and survives scene loads, so clones parented to it stay dormant
   // templates.
   if(shelf==null) { shelf=new GameObject("HuntMod_SpecialTemplates");shelf.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(shelf); }
   GameObject root=UnityEngine.Object.Instantiate(source.gameObject,shelf.transform);root.name=kind==HuntSpecialKind.Cannon?"HuntMod_ItalianCannon":"HuntMod_ScoutStatue";GameObject placed=null;
   try {
    Item item=root.GetComponent<Item>();HuntSpecialMarker marker=root.AddComponent<HuntSpecialMarker>();
    marker.Kind=kind;
    foreach(LootData data in root.GetComponentsInChildren<LootData>(true))UnityEngine.Object.DestroyImmediate(data);
    Color paint=kind==HuntSpecialKind.Cannon?new Color(.55f,.42f,.18f):new Color(.97f,.97f,.96f);
    item.UIData=HuntItemVisuals.Ui(source,kind==HuntSpecialKind.Cannon?"意大利炮":"回归性原理",paint);HuntItemVisuals.Paint(root,paint);
    if(kind==HuntSpecialKind.Regression && source.UIData!=null && source.UIData.icon!=null)item.UIData.icon=HuntItemVisuals.PaintTexture(source.UIData.icon,Color.white,true);
    if(kind==HuntSpecialKind.Cannon) {
     Constructable construct=root.GetComponentInChildren<Constructable>(true);
     // Throwing reaches the catch below, which destroys the half-built clones; Register retries a
     // second later.
     if(construct==null || construct.constructedPrefab==null)throw new InvalidOperationException("Native cannon Constructable or placed prefab missing");
     // The placed cannon is cloned and has to carry ScoutCannon and a PhotonView. It gets
     // HuntCannonNetwork, is registered as a network prefab, and is then set as the target that
     // building this item produces.
     placed=UnityEngine.Object.Instantiate(construct.constructedPrefab,shelf.transform);placed.name="HuntMod_ItalianCannonPlaced";
     if(placed.GetComponent<ScoutCannon>()==null || placed.GetComponent<PhotonView>()==null)throw new InvalidOperationException("Native cannon root components missing");
     placed.AddComponent<HuntCannonNetwork>();
     HuntItemVisuals.Paint(placed,paint);NetworkPrefabManager.RegisterNetworkPrefab(ModDefinition.GetOrCreate(metadata),"",placed);
     construct.constructedPrefab=placed;
    } else {
     // Removes the source's actions and rebuilds the item as a single-use, 1 s item: consumption
     // fires when the cast finishes, and the regression action fires on consume.
     foreach(ItemActionBase action in root.GetComponentsInChildren<ItemActionBase>(true))UnityEngine.Object.DestroyImmediate(action);
     item.itemTags=0;item.totalUses=1;item.usingTimePrimary=1f;item.showUseProgress=true;item.canUseOnFriend=false;item.mustUseOnFriend=false;
     item.UIData.hasMainInteract=true;item.UIData.hasSecondInteract=false;item.UIData.mainInteractPrompt="使用";
     Action_Consume consume=root.AddComponent<Action_Consume>();consume.OnCastFinished=true;
     Action_HuntRegression regression=root.AddComponent<Action_HuntRegression>();regression.OnConsumed=true;
     NativePropBindings.RefreshComponents(item);
    }
    // Registration comes last, so a failure above never registers a half-built item.
    new ItemContent(item).Register(ModDefinition.GetOrCreate(metadata));
    return item;
   } catch { UnityEngine.Object.Destroy(root);if(placed!=null)UnityEngine.Object.Destroy(placed);throw; }
  }
  /// <summary>
  /// Only the master client, while the hunt runtime runs and the local character is alive and not
  /// warping, can spawn. The item appears 1.4 units along the look direction and 0.4 up; a
  /// near-zero look vector (sqrMagnitude below .1) refuses.
  /// </summary>
  internal static bool SpawnForHost(HuntSpecialKind kind) {
   Item item=Prefab(kind);Character self=Character.localCharacter;
   if(!PhotonNetwork.IsMasterClient || !HuntPropRuntime.Running || item==null || self==null || self.data==null || self.data.dead || self.warping)return false;
   Vector3 forward=self.data.lookDirection;if(forward.sqrMagnitude<.1f)return false;
   try {
    return PhotonNetwork.Instantiate("0_Items/"+item.name,self.Center+forward.normalized*1.4f+Vector3.up*.4f,Quaternion.identity)!=null;
   } catch(Exception error) { HuntItemLog.Warn("[hunt-special] spawn failed: "+error.Message);return false; }
  }
  internal static IEnumerator Register(BepInPlugin metadata) {
   // Errors are logged at most once every 10 s of real time, and the realtime wait keeps retrying
   // even at a timescale of 0.
   if(registering)yield break;registering=true;float nextWarnAt=0;
   while(!Ready) {
    try {
     foreach(Item candidate in UnityEngine.Resources.FindObjectsOfTypeAll<Item>()) {
      // Skips clones carrying a marker and any object that is not the database's registered item
      // for its ID.
      if(candidate==null||candidate.GetComponent<HuntSpecialMarker>()!=null)continue;Item registered;
      if(!ItemDatabase.TryGetItem(candidate.itemID,out registered)||registered!=candidate)continue;
      if(sources[0]==null&&candidate.GetComponentInChildren<Action_ConstructableScoutCannonScroll>(true)!=null)sources[0]=candidate;
      // Matches names with spaces removed, case-insensitively, so "Scout Effigy" matches.
      if(sources[1]==null&&candidate.name.Replace(" ","").IndexOf("ScoutEffigy",StringComparison.OrdinalIgnoreCase)>=0)sources[1]=candidate;
     }
     // A throw from Create leaves that prefab null, so the next pass retries it.
     for(int i=0;i<2;i++)if(prefabs[i]==null&&sources[i]!=null)prefabs[i]=Create(sources[i],(HuntSpecialKind)i,metadata);
    } catch(Exception error) { if(Time.unscaledTime>=nextWarnAt) { nextWarnAt=Time.unscaledTime+10f;HuntItemLog.Warn("[hunt-special] registration waiting: "+error.Message); } }
    if(Ready)break;yield return new WaitForSecondsRealtime(1f);
   }
   HuntItemLog.Info("[hunt-special] registered Italian cannon and regression statue; placed cannon marker is part of network prefab");
  }
 }
}
