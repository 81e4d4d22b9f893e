/*
 * Resolves non-public members of Item, ShittyPiton, ItemCooking, ClimbHandle and Character by
 * reflection once, in static initializers. It exposes small wrappers that read, write or invoke
 * them. Ready reports whether every handle resolved; most wrappers use their handle without a null
 * check, so they depend on Ready being true.
 */
using System.Reflection;
using UnityEngine;
using Photon.Pun;

namespace HuntMod.Runtime;

internal static class NativePropBindings {
    /// <summary>
    /// Matches instance members whether public or not.
    /// </summary>
    const BindingFlags Flags=BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public;
    static readonly FieldInfo ThrowerField=typeof(Item).GetField("lastThrownCharacter",Flags);
    static readonly FieldInfo ThrowTimeField=typeof(Item).GetField("lastThrownTime",Flags);
    static readonly FieldInfo ThrowAmountField=typeof(Item).GetField("lastThrownAmount",Flags);
    static readonly FieldInfo ActionsField=typeof(Item).GetField("itemActions",Flags);
    static readonly FieldInfo ComponentsField=typeof(Item).GetField("itemComponents",Flags);
    static readonly FieldInfo PitonCrackField=typeof(ShittyPiton).GetField("crack",Flags);
    static readonly FieldInfo PitonCrackScaleField=typeof(ShittyPiton).GetField("crackScale",Flags);
    static readonly FieldInfo PitonHandleField=typeof(ShittyPiton).GetField("handle",Flags);
    static readonly FieldInfo PitonBreakingField=typeof(ShittyPiton).GetField("isBreaking",Flags);
    static readonly FieldInfo CookingDisabledField=typeof(ItemCooking).GetField("disableCooking",Flags);
    /// <summary>
    /// Selects the Fall overload that takes exactly two floats.
    /// </summary>
    static readonly MethodInfo FallMethod=typeof(Character).GetMethod("Fall",Flags,null,new[]{typeof(float),typeof(float)},null);
    static readonly MethodInfo BreakMethod=typeof(ClimbHandle).GetMethod("Break",Flags,null,System.Type.EmptyTypes,null);
    static readonly MethodInfo PitonStartBreakingMethod=typeof(ShittyPiton).GetMethod("RPCA_StartBreaking",Flags,null,System.Type.EmptyTypes,null);
    static readonly MethodInfo PitonBreakMethod=typeof(ShittyPiton).GetMethod("RPCA_Break",Flags,null,System.Type.EmptyTypes,null);

    internal static bool Ready =>
        ThrowerField!=null&&ThrowTimeField!=null&&ThrowAmountField!=null&&ActionsField!=null&&ComponentsField!=null&&CookingDisabledField!=null&&FallMethod!=null&&BreakMethod!=null&&
        PitonCrackField!=null&&PitonCrackScaleField!=null&&PitonHandleField!=null&&PitonBreakingField!=null&&PitonStartBreakingMethod!=null&&PitonBreakMethod!=null;
    internal static Character Thrower(Item item)=>ThrowerField.GetValue(item) as Character;
    internal static float ThrowTime(Item item)=>(float)ThrowTimeField.GetValue(item);
    internal static float ThrowAmount(Item item)=>(float)ThrowAmountField.GetValue(item);
    /// <summary>
    /// Overwrites the cached arrays with every ItemActionBase and ItemComponent below the item,
    /// inactive ones included.
    /// </summary>
    internal static void RefreshComponents(Item item) {
        ActionsField.SetValue(item,item.GetComponentsInChildren<ItemActionBase>(true));
        ComponentsField.SetValue(item,item.GetComponentsInChildren<ItemComponent>(true));
    }
    /// <summary>
    /// Always passes the fixed arguments 2 and 15.
    /// </summary>
    internal static void Fall(Character character)=>FallMethod.Invoke(character,new object[]{2f,15f});
    internal static void Break(ClimbHandle handle)=>BreakMethod.Invoke(handle,null);
    /// <summary>
    /// False for a null piton or an unresolved field.
    /// </summary>
    internal static bool PitonCracking(ShittyPiton piton)=>piton!=null&&PitonBreakingField!=null&&(bool)PitonBreakingField.GetValue(piton);
    internal static void StartPitonCrack(ShittyPiton piton) {
        if(piton!=null&&PitonStartBreakingMethod!=null) PitonStartBreakingMethod.Invoke(piton,null);
    }
    /// <summary>
    /// Eases the active crack toward its target scale each frame; at 60 fps the Lerp factor is
    /// 0.25, covering a quarter of the remaining gap per call.
    /// </summary>
    internal static void GrowPitonCrack(ShittyPiton piton) {
        if(piton==null) return;
        GameObject crack=PitonCrackField.GetValue(piton) as GameObject;
        if(crack==null||!crack.activeSelf) return;
        float crackScale=(float)PitonCrackScaleField.GetValue(piton);
        Transform transform=crack.transform;
        transform.localScale=Vector3.Lerp(transform.localScale,Vector3.one*crackScale,Time.deltaTime*15f);
    }
    /// <summary>
    /// With no piton it breaks the handle directly. Otherwise it stores the handle in the piton and
    /// calls RPCA_Break as a plain local method call rather than through Photon.
    /// </summary>
    internal static void BreakPiton(ShittyPiton piton,ClimbHandle handle) {
        if(piton==null) { if(handle!=null) Break(handle); return; }
        if(PitonHandleField!=null) PitonHandleField.SetValue(piton,handle);
        if(PitonBreakMethod!=null) PitonBreakMethod.Invoke(piton,null);
        else if(handle!=null) Break(handle);
    }
    /// <summary>
    /// Sets the private disableCooking flag; a null cooking is ignored.
    /// </summary>
    internal static void DisableCooking(ItemCooking cooking) { if(cooking!=null) CookingDisabledField.SetValue(cooking,true); }
}
