/*
 * Shows a centred banner with the winning team, the hunter and survivor totals and a skip
 * countdown while a hunt match ends, before the game's own end cutscene. LateUpdate decides each
 * frame whether the banner should be visible. It builds the UI lazily through Ensure and re-lays
 * it out at most every 0.1 s through Layout, which keeps the banner clear of the endgame counter
 * text via ResultBannerLayout. The static active instance lets ReleaseInput and the Harmony prefix
 * on PeakHandler.PrepareEndCutscene hide the banner from outside. Pressing T records a skip on the
 * shared window and hides it.
 */
using BepInEx;
using HuntMod.Core;
using Photon.Pun;
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;
namespace HuntMod.Runtime {
 sealed class HuntResultPanel:MonoBehaviour { // result preview shown before the native results cutscene
  /// <summary>
  /// active holds the instance that last ran Awake, so the static entry points can reach it;
  /// nextLayout is an unscaled-time deadline for the next Layout call; warned limits error logging
  /// to the first exception.
  /// </summary>
  static HuntResultPanel active;GameObject root,panel;RectTransform parent,rect;Canvas canvas;TextMeshProUGUI title,score,skipText,heading,rule;Texture2D backdropTexture;Sprite backdropSprite;bool warned;float nextLayout;
  readonly ResultPresentationWindow window=new ResultPresentationWindow();
  readonly List<UiBounds> protectedAreas=new List<UiBounds>();
  /// <summary>
  /// True while the game's end screen is open; LateUpdate treats this the same as a playing
  /// cinematic.
  /// </summary>
  internal static bool NativeOpen { get { return GUIManager.instance!=null&&GUIManager.instance.endScreen!=null&&GUIManager.instance.endScreen.isOpen; } }
  void Awake() { active=this; }
  internal static void ReleaseInput() { if(active!=null) active.Hide(); }
  /// <summary>
  /// Does nothing until some panel has run Awake; otherwise it records a skip for the current
  /// snapshot on the window, then hides the banner.
  /// </summary>
  internal static void BeforeCinematic() { if(active==null)return;active.window.Skip(HuntApi.Plugin==null?null:HuntApi.Plugin.CurrentView);active.Hide(); }
  void LateUpdate() {
   HuntPlugin plugin=HuntApi.Plugin;HuntSnapshot s=plugin==null?null:plugin.CurrentView;PeakHandler handler=Singleton<PeakHandler>.Instance;
   // Visibility comes from the window, given the snapshot, the Photon network clock and the
   // cinematic flag.
   bool cinematic=NativeOpen || (handler!=null && handler.isPlayingCinematic), visible=window.Visible(s,PhotonNetwork.Time,cinematic);
   // Any failed precondition hides the banner and stops; the helicopter, room, plugin freshness
   // and current-map checks all have to hold together.
   if(!visible || plugin==null||!plugin.isActiveAndEnabled||!plugin.Fresh||!PhotonNetwork.InRoom||handler==null || !handler.summonedHelicopter || !NativeFinaleTracker.CurrentMap(s)){Hide();return;}
   // T is ignored while the pause menu is open or the flow UI is capturing input, so typing T
   // there does not dismiss the result.
   if(Input.GetKeyDown(KeyCode.T) && !GUIManager.InPauseMenu && !HuntFlowUi.CapturingInput){SkipLocal();return;}
   try {
    if(!Ensure())return;
    // Hunters are red and survivors green; any other winner value shows white. The RGB values
    // equal the score's hex tags, e.g. F0/255≈.941, 64/255≈.392, 63/255≈.388.
    title.text=HuntText.Winner(s.Winner);title.color=s.Winner==HuntTeam.Hunters?new Color(.941f,.392f,.388f):s.Winner==HuntTeam.Survivors?new Color(.569f,.827f,.631f):Color.white;
    // Relies on richText, which Ensure turns on for this label only.
    score.text="<color=#F06463>猎人</color>  "+s.HunterScore+"   ：   "+s.SurvivorScore+"  <color=#91D3A1>求生</color>";
    skipText.text=window.SkipLabel(s,PhotonNetwork.Time);
    // A hidden root means the banner is opening, so it is laid out at once and then again every
    // 0.1 s; if no placement fits, the banner stays hidden.
    bool opening=!root.activeSelf;if(opening||Time.unscaledTime>=nextLayout){nextLayout=Time.unscaledTime+.1f;if(!Layout(s)){Hide();return;}}
    root.SetActive(true);if(opening)plugin.Note("[hunt-result-ui] opened approved wide dark banner; centre screen; T-only local dismissal; closes="+s.ResultClosesAt);
   } catch(Exception error) { Hide(); if(!warned){warned=true;plugin.Note("[hunt-result-ui] local result hidden: "+error.Message);} }
  }
  /// <summary>
  /// Builds the hierarchy once and leaves it inactive. It returns false while GUIManager, its
  /// prompt font or the resolved font is missing, so LateUpdate retries on the next frame.
  /// </summary>
  bool Ensure() {
   if(root!=null)return true;
   if(GUIManager.instance==null || GUIManager.instance.interactPromptText==null || GUIManager.instance.interactPromptText.font==null)return false;
   TMP_FontAsset font=HuntUiFont.Resolve();if(font==null)return false;
   root=new GameObject("HuntMod_PreCinematicResult",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler));root.transform.SetParent(transform,false);
   // High sorting order so this overlay draws above canvases with a lower order.
   canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=20020;
   // Scales against 1920x1080, blending width and height equally, so every size and offset below
   // is in reference units.
   CanvasScaler scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
   parent=root.GetComponent<RectTransform>();panel=new GameObject("ResultBanner",typeof(RectTransform));panel.transform.SetParent(root.transform,false);
   // The banner is anchored and pivoted at the parent's bottom-left, so the position from Layout
   // is an offset from the lower-left corner.
   rect=panel.GetComponent<RectTransform>();rect.anchorMin=rect.anchorMax=rect.pivot=Vector2.zero;
   GameObject background=new GameObject("WideSoftBackdrop",typeof(RectTransform),typeof(Image));background.transform.SetParent(panel.transform,false);
   RectTransform backgroundRect=background.GetComponent<RectTransform>();backgroundRect.anchorMin=Vector2.zero;backgroundRect.anchorMax=Vector2.one;backgroundRect.offsetMin=backgroundRect.offsetMax=Vector2.zero;
   Image backdrop=background.GetComponent<Image>();backdrop.sprite=Backdrop();backdrop.raycastTarget=false;
   title=Label(panel.transform,"Winner",font);score=Label(panel.transform,"TotalScore",font);score.richText=true;
   // Fixed vertical offsets from the banner centre inside the 340-high banner: heading +120, title
   // +55, score −2, rule −42, skip −118.
   heading=Label(panel.transform,"ModeHeading",font);heading.text="猎人模式 · 最终结果";heading.fontSize=24f;heading.rectTransform.sizeDelta=new Vector2(800,38);heading.rectTransform.anchoredPosition=new Vector2(0,120f);
   rule=Label(panel.transform,"ScoringRule",font);rule.text="末关计 1 分 · 累计总分决定胜负";rule.fontSize=24f;rule.color=new Color(.78f,.82f,.80f);rule.rectTransform.sizeDelta=new Vector2(1000,40);rule.rectTransform.anchoredPosition=new Vector2(0,-42f);
   skipText=Label(panel.transform,"TContinueCountdown",font);skipText.fontSize=24f;skipText.rectTransform.sizeDelta=new Vector2(650,40);skipText.rectTransform.anchoredPosition=new Vector2(0,-118f);
   root.SetActive(false);return true;
  }
  /// <summary>
  /// Builds a 256x1 horizontal strip whose alpha rises from 0 at both ends to 0.9 over the outer
  /// 20%. For x=25, phase≈.098, so edge≈.49 and alpha≈.44; for x=128, edge clamps to 1 and alpha is
  /// .9.
  /// </summary>
  Sprite Backdrop() {
   Color[] colours=new Color[256];
   for(int x=0;x<256;x++) {
    float phase=x/255f,edge=Mathf.Clamp01(Mathf.Min(phase,1f-phase)/.20f);
    colours[x]=new Color(.09019608f,.17647059f,.18823529f,edge*.90f);
   }
   // The texture has no mipmaps, and Apply(false,true) uploads it and makes it non-readable. The
   // texture and sprite are kept in fields so OnDestroy can free them.
   backdropTexture=new Texture2D(256,1,TextureFormat.RGBA32,false);
   backdropTexture.name="HuntMod_ResultSoftStrip";backdropTexture.hideFlags=HideFlags.DontSave;backdropTexture.wrapMode=TextureWrapMode.Clamp;backdropTexture.filterMode=FilterMode.Bilinear;
   backdropTexture.SetPixels(colours);backdropTexture.Apply(false,true);
   backdropSprite=Sprite.Create(backdropTexture,new Rect(0,0,256,1),new Vector2(.5f,.5f));
   backdropSprite.hideFlags=HideFlags.DontSave;return backdropSprite;
  }
  /// <summary>
  /// Creates a centred, non-wrapping, non-raycast text child. Rich text is off unless the caller
  /// enables it.
  /// </summary>
  TextMeshProUGUI Label(Transform owner,string name,TMP_FontAsset font) {
   GameObject go=new GameObject(name,typeof(RectTransform),typeof(TextMeshProUGUI));go.transform.SetParent(owner,false);
   TextMeshProUGUI label=go.GetComponent<TextMeshProUGUI>();label.font=font;HuntUiFont.Register(label);label.color=Color.white;label.alignment=TextAlignmentOptions.Center;label.raycastTarget=false;label.textWrappingMode=TextWrappingModes.NoWrap;label.enableAutoSizing=false;label.richText=false;
   label.rectTransform.anchorMin=label.rectTransform.anchorMax=label.rectTransform.pivot=new Vector2(.5f,.5f);return label;
  }
  readonly Vector3[] corners=new Vector3[4];
  /// <summary>
  /// Turns a text's rendered bounds into a rectangle in the root's space, measured from its
  /// bottom-left, and adds it to protectedAreas. Null, inactive, empty or zero-size text is
  /// skipped, and ForceMeshUpdate makes textBounds match the current text.
  /// </summary>
  void Protect(TMP_Text text) {
   if(text==null||!text.isActiveAndEnabled||string.IsNullOrEmpty(text.text))return;
   text.ForceMeshUpdate(false,false);Bounds bounds=text.textBounds;
   if(bounds.size.x<=0f||bounds.size.y<=0f)return;
   Vector3 bottomLeft=bounds.min,topRight=bounds.max;
   corners[0]=text.transform.TransformPoint(new Vector3(bottomLeft.x,bottomLeft.y,0));
   corners[1]=text.transform.TransformPoint(new Vector3(bottomLeft.x,topRight.y,0));
   corners[2]=text.transform.TransformPoint(new Vector3(topRight.x,topRight.y,0));
   corners[3]=text.transform.TransformPoint(new Vector3(topRight.x,bottomLeft.y,0));
   // All four corners are transformed and reduced to min and max, so a rotated or scaled text
   // still yields an axis-aligned box.
   float left=float.PositiveInfinity,bottom=left,right=float.NegativeInfinity,top=right;
   for(int i=0;i<4;i++) {
    Vector3 local=parent.InverseTransformPoint(corners[i]);
    left=Mathf.Min(left,local.x);bottom=Mathf.Min(bottom,local.y);right=Mathf.Max(right,local.x);top=Mathf.Max(top,local.y);
   }
   // Subtracting xMin and yMin moves the origin from the pivot to the bottom-left, matching the
   // banner's anchoring. With a centred 1920-wide parent, xMin is −960, so local x −960 becomes 0.
   UiBounds area=new UiBounds(left-parent.rect.xMin,bottom-parent.rect.yMin,right-left,top-bottom);
   if(area.Valid)protectedAreas.Add(area);
  }
  /// <summary>
  /// Activates the root and forces a canvas update so rect sizes and the counter bounds are
  /// current. It then asks TryPlace for a full-width box 340 high that avoids the protected areas,
  /// and returns false if none fits.
  /// </summary>
  bool Layout(HuntSnapshot s) {
   root.SetActive(true);Canvas.ForceUpdateCanvases();
   protectedAreas.Clear();
   EndgameCounter counter=GUIManager.instance.endgame;
   if(counter!=null&&counter.counter!=null)Protect(counter.counter);
   UiBounds display;float desired=parent.rect.width,height=340f;
   if(!ResultBannerLayout.TryPlace(parent.rect.width,parent.rect.height,desired,height,protectedAreas,out display))return false;
   rect.anchoredPosition=new Vector2(display.X,display.Y);rect.sizeDelta=new Vector2(display.Width,display.Height);
   // If the title is wider than the banner minus 24, its size shrinks in proportion, but never
   // below half. For a width of 1000 and a preferred width of 1200, the factor is 976/1200≈.81,
   // giving ≈48.8.
   title.text=HuntText.Winner(s.Winner);title.fontSize=60f;title.characterSpacing=8f;
   float preferred=title.GetPreferredValues(title.text).x;
   if(preferred>display.Width-24f)title.fontSize*=Mathf.Clamp((display.Width-24f)/preferred,.50f,1f);
   title.rectTransform.sizeDelta=new Vector2(display.Width-16f,86f);title.rectTransform.anchoredPosition=new Vector2(0,55f);
   // The score uses the same shrink rule, starting from size 34.
   score.gameObject.SetActive(true);score.fontSize=34f;score.rectTransform.sizeDelta=new Vector2(display.Width-16f,48f);score.rectTransform.anchoredPosition=new Vector2(0,-2f);
   float scoreWidth=score.GetPreferredValues(score.text).x;
   if(scoreWidth>display.Width-24f)score.fontSize*=Mathf.Clamp((display.Width-24f)/scoreWidth,.5f,1f);
   skipText.rectTransform.sizeDelta=new Vector2(display.Width-16f,40f);return true;
  }
  void SkipLocal() {
   window.Skip(HuntApi.Plugin==null?null:HuntApi.Plugin.CurrentView);Hide();if(HuntApi.Plugin!=null)HuntApi.Plugin.Note("[hunt-result-ui] local T dismissed; native sequence unchanged");
  }
  /// <summary>
  /// Clearing nextLayout lets the next visible frame lay the banner out without waiting.
  /// </summary>
  void Hide() { if(root!=null)root.SetActive(false);nextLayout=0; }
  void OnDisable() { Hide(); }
  /// <summary>
  /// Clears the static reference only if it still points here, so a newer instance stays
  /// registered. It also destroys the generated root, sprite and texture.
  /// </summary>
  void OnDestroy() {
   Hide();if(active==this)active=null;
   if(root!=null)Destroy(root);
   if(backdropSprite!=null)Destroy(backdropSprite);if(backdropTexture!=null)Destroy(backdropTexture);
  }
 }

 /// <summary>
 /// Harmony prefix that closes and skips the banner before PeakHandler.PrepareEndCutscene runs.
 /// </summary>
 [HarmonyLib.HarmonyPatch(typeof(PeakHandler),"PrepareEndCutscene")]
 static class HuntCloseResultBeforeCinematic {
  static void Prefix() { HuntResultPanel.BeforeCinematic(); }
 }
}
