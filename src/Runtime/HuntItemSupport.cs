using System.Reflection;
using HuntMod.Core;
using UnityEngine;

namespace HuntMod.Runtime;

/// <summary>
/// The two special items. HuntSpecialDefinitions indexes its two-slot tables with these values.
/// </summary>
public enum HuntSpecialKind { Cannon = 0, Regression = 1 }

/// <summary>
/// The plugin's log for the item, cannon, audio and evolution code. A message sent while no plugin
/// is registered is dropped, so any code may call it at any time.
/// </summary>
internal static class HuntItemLog {
    internal static void Info(string message) { if(HuntApi.Plugin!=null) HuntApi.Plugin.Note(message); }
    internal static void Warn(string message) { if(HuntApi.Plugin!=null) HuntApi.Plugin.Warn(message); }
}

internal static class HuntItemVisuals {
    /// <summary>
    /// The same shallow copy NativeEquipment makes of a held weapon's UI data.
    /// </summary>
    static readonly MethodInfo CloneUi=typeof(object).GetMethod("MemberwiseClone",BindingFlags.Instance|BindingFlags.NonPublic);
    /// <summary>
    /// A fresh copy of the source's UI data under the new name, so the prompts and icon a clone sets
    /// never reach the native item. The paint goes on the model (Paint), not here: the icon stays the
    /// source's until the caller replaces it.
    /// </summary>
    internal static Item.ItemUIData Ui(Item source,string name,Color paint) { Item.ItemUIData ui=(Item.ItemUIData)CloneUi.Invoke(source.UIData,null); ui.itemName=name; return ui; }
    /// <summary>
    /// Renderer.materials hands back the renderer's own copies, so the shared native materials keep
    /// their colour. Both colour properties are set because shaders differ in which one they read.
    /// </summary>
    internal static void Paint(GameObject root,Color paint) {
        foreach(Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            foreach(Material material in renderer.materials) {
                if(material==null) continue;
                if(material.HasProperty("_Color")) material.color=paint;
                if(material.HasProperty("_BaseColor")) material.SetColor("_BaseColor",paint);
            }
    }
    /// <summary>
    /// A tinted copy. Native icons are not CPU-readable, so the icon is drawn into a render texture
    /// and read back. With desaturate each pixel first turns to its grey level, so a white tint
    /// gives a plain grey-white icon; alpha is kept.
    /// </summary>
    internal static Texture2D PaintTexture(Texture2D icon,Color tint,bool desaturate) {
        int width=icon.width,height=icon.height;
        RenderTexture target=RenderTexture.GetTemporary(width,height,0),previous=RenderTexture.active;
        Texture2D copy=new Texture2D(width,height,TextureFormat.RGBA32,false);
        try { Graphics.Blit(icon,target); RenderTexture.active=target; copy.ReadPixels(new Rect(0,0,width,height),0,0); }
        finally { RenderTexture.active=previous; RenderTexture.ReleaseTemporary(target); }
        Color[] pixels=copy.GetPixels();
        for(int i=0;i<pixels.Length;i++) {
            Color pixel=pixels[i];
            if(desaturate) pixel.r=pixel.g=pixel.b=.299f*pixel.r+.587f*pixel.g+.114f*pixel.b;
            pixels[i]=new Color(pixel.r*tint.r,pixel.g*tint.g,pixel.b*tint.b,pixel.a);
        }
        copy.name=icon.name+"_HuntPaint"; copy.hideFlags=HideFlags.DontSave;
        copy.SetPixels(pixels); copy.Apply(false,true);
        return copy;
    }
}

/// <summary>
/// Sizes for the herbal balls and pills, all read from renderer bounds in world space.
/// </summary>
internal static class HuntHerbalModel {
    /// <summary>
    /// Indexed by HuntPropKind; the icons are blank placeholder art, made once and kept.
    /// </summary>
    static readonly Texture2D[] icons=new Texture2D[6];
    /// <summary>
    /// The largest side of the bounds around every renderer; 0 when none has a size.
    /// </summary>
    internal static float WorldDiameter(Item item) { return Measure(item,false); }
    /// <summary>
    /// As WorldDiameter, counting only the renderers that are switched on.
    /// </summary>
    internal static float VisibleWorldDiameter(Item item) { return Measure(item,true); }
    static float Measure(Item item,bool visible) {
        Bounds bounds=default;bool found=false;
        foreach(Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) {
            if(visible&&!renderer.enabled) continue;
            Bounds part=renderer.bounds;
            if(part.size.sqrMagnitude<=0) continue;
            if(found) bounds.Encapsulate(part); else { bounds=part;found=true; }
        }
        return found?Mathf.Max(bounds.size.x,Mathf.Max(bounds.size.y,bounds.size.z)):0;
    }
    /// <summary>
    /// Scales the clone so its model measures the given diameter. Scaling the root keeps the
    /// colliders on the model. A clone with nothing to measure is left as it is.
    /// </summary>
    internal static void Build(Item item,float diameter,HuntPropKind kind) {
        float current=WorldDiameter(item);
        if(current>.001f) item.transform.localScale*=diameter/current;
    }
    internal static Texture2D Icon(HuntPropKind kind) {
        int index=(int)kind;
        if(icons[index]!=null) return icons[index];
        Texture2D icon=new Texture2D(4,4,TextureFormat.RGBA32,false);
        icon.name="HuntMod_Icon_"+kind; icon.hideFlags=HideFlags.DontSave;
        icon.SetPixels(new Color[16]); icon.Apply(false,true);
        return icons[index]=icon;
    }
}
