using BepInEx;
using HuntMod.Core;
using PEAKLib.Core;
using PEAKLib.Items;
using System;
using System.Collections;
using UnityEngine;
namespace HuntMod.Runtime {
 /// <summary>
 /// The hunter's two bound weapons, cloned from native items: the knife (猎刀) from the ritual dagger
 /// and the hunter blowgun (猎人吹箭筒) from the dart blowgun. NativeEquipment.Configure sets their
 /// uses and range at run time.
 /// </summary>
 static class HuntWeaponDefinitions {
  static GameObject shelf;
  /// <summary>
  /// Indexed by (int)HuntWeapon: slot 0 the knife, slot 1 the dart. ids holds the native item each
  /// slot clones; HuntPropLoot swaps a clone found in a crate back to that same id.
  /// </summary>
  static readonly Item[] prefabs = new Item[2];
  static readonly ushort[] ids = { 173, 70 };
  static bool registering;
  /// <summary>
  /// An out-of-range weapon yields null instead of throwing.
  /// </summary>
  internal static Item Prefab(HuntWeapon weapon) { int index=(int)weapon; return index<0||index>=prefabs.Length?null:prefabs[index]; }
  /// <summary>
  /// True only when both clones are the exact instances the database returns for their IDs.
  /// </summary>
  internal static bool Ready { get { foreach(Item item in prefabs) { Item registered; if(item==null||!ItemDatabase.TryGetItem(item.itemID,out registered)||registered!=item)return false; } return true; } }
  /// <summary>
  /// The source must carry what NativeWeaponInventory.DefinitionsReady later checks on the clone:
  /// RitualDaggerFeedBehavior on the knife, an Action_RaycastDart on the dart.
  /// </summary>
  static bool Fits(Item item,HuntWeapon weapon) { return item!=null && (weapon==HuntWeapon.Knife?item.GetComponent<RitualDaggerFeedBehavior>()!=null:item.GetComponentInChildren<Action_RaycastDart>(true)!=null); }
  static Item Create(Item source,HuntWeapon weapon,BepInPlugin metadata) {
   // The shelf is inactive and survives scene loads, so templates parented to it stay out of play.
   if(shelf==null) { shelf=new GameObject("HuntMod_WeaponTemplates");shelf.SetActive(false);UnityEngine.Object.DontDestroyOnLoad(shelf); }
   GameObject root=UnityEngine.Object.Instantiate(source.gameObject,shelf.transform);root.name=weapon==HuntWeapon.Knife?"HuntMod_HuntingKnife":"HuntMod_HunterBlowgun";
   try {
    Item item=root.GetComponent<Item>();
    foreach(LootData data in root.GetComponentsInChildren<LootData>(true))UnityEngine.Object.DestroyImmediate(data);
    item.UIData=HuntItemVisuals.Ui(source,weapon==HuntWeapon.Knife?"猎刀":"猎人吹箭筒",Color.white);
    new ItemContent(item).Register(ModDefinition.GetOrCreate(metadata));
    return item;
   } catch { UnityEngine.Object.Destroy(root);throw; }
  }
  internal static IEnumerator Register(BepInPlugin metadata) {
   // The flag is never reset, so this coroutine runs at most once per session.
   if(registering)yield break;registering=true;float nextWarnAt=0;
   while(!Ready) {
    try {
     for(int i=0;i<2;i++) { Item source; if(prefabs[i]==null&&ItemDatabase.TryGetItem(ids[i],out source)&&Fits(source,(HuntWeapon)i))prefabs[i]=Create(source,(HuntWeapon)i,metadata); }
    } catch(Exception error) { if(Time.unscaledTime>=nextWarnAt) { nextWarnAt=Time.unscaledTime+10f;HuntItemLog.Warn("[hunt-weapon] registration waiting: "+error.Message); } }
    if(Ready)break;yield return new WaitForSecondsRealtime(1f);
   }
   HuntItemLog.Info("[hunt-weapon] registered hunting knife and hunter blowgun");
  }
 }
}
