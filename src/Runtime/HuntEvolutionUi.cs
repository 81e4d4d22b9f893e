/*
 * Shows a full-screen modal for the local player's pending evolution offers and forwards the
 * chosen card or a skip to the plugin. Each frame Update reads the plugin's current snapshot and
 * the local character, then decides whether to hide everything, show only a reminder, or show the
 * card view for the first pending offer. The visibility object tracks whether the modal is open or
 * deferred. The static Capturing flag and the cursor intent are set together through Capture. Card
 * artwork is read from embedded PNG resources and cached in a static sprite table.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace HuntMod.Runtime;
internal sealed class HuntEvolutionUi : MonoBehaviour {
 /// <summary>
 /// Decoded sprites keyed by resource name, shared by all instances and never released.
 /// </summary>
 static readonly Dictionary<string,Sprite> sprites=new();
 /// <summary>
 /// ImageConversion.LoadImage(Texture2D, byte[], bool) is looked up by reflection; when it is not
 /// found, ArtReady is false and Art throws.
 /// </summary>
 static readonly MethodInfo LoadImageBytes=typeof(ImageConversion).GetMethod("LoadImage",BindingFlags.Public|BindingFlags.Static,null,new[]{typeof(Texture2D),typeof(byte[]),typeof(bool)},null);
 /// <summary>
 /// True only when the decoder method exists and all four frame and icon resources are embedded;
 /// the streams are opened just to test for presence.
 /// </summary>
 internal static bool ArtReady { get { if(LoadImageBytes==null)return false;
   foreach(string n in new[]{"hunter-frame","hunter-icon","survivor-frame","survivor-icon"})using(Stream s=typeof(HuntEvolutionUi).Assembly.GetManifestResourceStream("HuntMod.Evolution."+n+".png"))if(s==null)return false;
   return true;} }
 /// <summary>
 /// Static so other UI code can see that the evolution modal currently owns input; Choose refuses
 /// to act unless it is set.
 /// </summary>
 internal static bool Capturing;
 GameObject root,view;
 TMPro.TextMeshProUGUI title,reason,reminder;
 CanvasGroup group;
 readonly List<HuntEvolutionCardView> cards=new();
 readonly EvolutionChoiceVisibility visibility=new();
 /// <summary>
 /// showing is the id of the offer on screen, and awaiting is the id of a submitted offer; 0 means
 /// none for both.
 /// </summary>
 float openedAt;long showing,awaiting;float submittedAt;
 void Update(){var plugin=HuntApi.Plugin;HuntSnapshot state=plugin==null?null:plugin.CurrentView;int actor=PhotonNetwork.LocalPlayer==null?0:PhotonNetwork.LocalPlayer.ActorNumber;HuntPlayer me=state?.Find(actor);
   // The modal runs only while the plugin is fresh and ready, a round is playing, and the local
   // player is connected, loaded, on a team and has a living, conscious character that is not
   // warping.
   Character c=Character.localCharacter;bool active=plugin!=null&&plugin.isActiveAndEnabled&&plugin.Fresh&&plugin.AdapterReady&&EvolutionRules.Playing(state)&&me!=null&&me.Connected&&me.Loaded&&!me.PendingRevive&&me.Team!=HuntTeam.None&&c!=null&&c.data!=null&&!c.data.dead&&!c.data.passedOut&&!c.data.fullyPassedOut&&!c.warping;
   if(!active){Hide();if(reminder)reminder.gameObject.SetActive(false);return;}
   // Building waits for a resolvable UI font, so labels are never created without one.
   if(root==null&&HuntUiFont.Resolve()!=null)Build();if(root==null)return;
   EvolutionOffer offer=me.EvolutionOffers.Count==0?null:me.EvolutionOffers[0];
   // A true result from Observe is treated as a reset, clearing both pending-submission and
   // on-screen state.
   if(visibility.Observe(state.Session,state.Run,me.EvolutionEpoch,offer==null?0:offer.Id)){Hide();showing=awaiting=0;}
   // A submission is settled once the front offer is gone or has a different id, meaning the
   // server consumed it.
   if(awaiting!=0){if(offer==null||offer.Id!=awaiting){awaiting=0;showing=0;}}
   // After two unscaled seconds without that change, the wait is dropped so the player is not
   // locked out.
   if(awaiting!=0&&Time.unscaledTime-submittedAt>2f){awaiting=0;showing=0;}
   bool pauseUi=GUIManager.InPauseMenu||HuntFlowUi.NativeWindowShowsCursor||HuntFlowUi.FlowCapturing;
   if(offer==null){Hide();showing=0;reminder.gameObject.SetActive(false);return;}
   // L reopens the modal and forces a rebuild of the cards; Escape defers only while the modal
   // holds input.
   if(Input.GetKeyDown(KeyCode.L)&&!pauseUi){visibility.Open();showing=0;}if(Input.GetKeyDown(KeyCode.Escape)&&Capturing)visibility.Defer();
   // While paused, deferred or awaiting, only the reminder with the pending count may show, and it
   // is hidden while paused or awaiting.
   if(pauseUi||!visibility.Visible||awaiting!=0){Hide();reminder.text="进化待选"+me.EvolutionOffers.Count+"·按L打开";reminder.gameObject.SetActive(!pauseUi&&awaiting==0);return;}
   reminder.gameObject.SetActive(false);
   // The cards are rebuilt only when a different offer reaches the front or the view was hidden;
   // input capture is reasserted every frame.
   if(showing!=offer.Id||!view.activeSelf)Show(offer,me.EvolutionOffers.Count);Capture(true);
   // Fades in over 0.18 s of unscaled time, e.g. 0.09 s after opening, alpha is 0.5.
   group.alpha=Mathf.Clamp01((Time.unscaledTime-openedAt)/.18f);
 }
 /// <summary>
 /// Decodes an embedded PNG once into a clamped, centred sprite and caches it; a missing resource
 /// or failed decode throws instead of returning null.
 /// </summary>
 static Sprite Art(string name){if(sprites.TryGetValue(name,out Sprite s))return s;using(Stream resource=typeof(HuntEvolutionUi).Assembly.GetManifestResourceStream("HuntMod.Evolution."+name+".png")){if(resource==null)throw new System.InvalidOperationException("Evolution artwork missing: "+name);using(MemoryStream buffer=new()){resource.CopyTo(buffer);Texture2D texture=new(2,2,TextureFormat.RGBA32,false);texture.name="Hunt_"+name;if(LoadImageBytes==null||!(bool)LoadImageBytes.Invoke(null,new object[]{texture,buffer.ToArray(),false}))throw new System.InvalidOperationException("Evolution artwork decode failed");texture.wrapMode=TextureWrapMode.Clamp;s=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f),100);sprites[name]=s;return s;}}}
 /// <summary>
 /// Clicks need an EventSystem, so one is created and kept across scenes if the scene has none.
 /// </summary>
 void Build(){if(EventSystem.current==null){GameObject events=new("HuntEvolutionEvents",typeof(EventSystem),typeof(StandaloneInputModule));DontDestroyOnLoad(events);}
   root=new GameObject("HuntEvolutionCanvas",typeof(RectTransform),typeof(Canvas),typeof(CanvasScaler),typeof(GraphicRaycaster));DontDestroyOnLoad(root);
   // A high sorting order keeps the overlay above other canvases with lower order.
   Canvas canvas=root.GetComponent<Canvas>();canvas.renderMode=RenderMode.ScreenSpaceOverlay;canvas.sortingOrder=29920;
   CanvasScaler scaler=root.GetComponent<CanvasScaler>();scaler.uiScaleMode=CanvasScaler.ScaleMode.ScaleWithScreenSize;scaler.referenceResolution=new Vector2(1920,1080);scaler.matchWidthOrHeight=.5f;
   // The view stretches over the whole canvas, and its shade takes raycasts so clicks do not reach
   // anything beneath.
   view=Element(root.transform,"ChooseEvolution",Vector2.zero,new Vector2(1920,1080));RectTransform panel=view.GetComponent<RectTransform>();panel.anchorMin=Vector2.zero;panel.anchorMax=Vector2.one;panel.sizeDelta=Vector2.zero;group=view.AddComponent<CanvasGroup>();Image shade=view.AddComponent<Image>();shade.color=new Color(.025f,.035f,.03f,.88f);shade.raycastTarget=true;
   title=Label(view.transform,"Title",new Vector2(0,386),new Vector2(1300,70),38,"");reason=Label(view.transform,"Source",new Vector2(0,323),new Vector2(1300,48),23,"");
   // index copies the loop variable so each card's click reports its own slot rather than the
   // final value of i.
   for(int i=0;i<3;i++){int index=i;GameObject card=Element(view.transform,"Card"+i,Vector2.zero,new Vector2(350,525));Image frame=card.AddComponent<Image>();frame.color=Color.white;frame.preserveAspect=true;var cardView=card.AddComponent<HuntEvolutionCardView>();cardView.Click=()=>Choose(index,false);
     GameObject icon=Element(card.transform,"Icon",new Vector2(0,16.875f),new Vector2(150,150));icon.AddComponent<Image>().raycastTarget=false;cardView.Icon=icon.GetComponent<RectTransform>();Label(card.transform,"Name",new Vector2(0,169.375f),new Vector2(230,65),29,"暂无");Label(card.transform,"Classification",new Vector2(0,-93.75f),new Vector2(200,25),11,"");Label(card.transform,"Effect",new Vector2(0,-142.5f),new Vector2(220,31),16,"内容效果：暂无");Label(card.transform,"Description",new Vector2(0,-165.625f),new Vector2(220,29),14,"描述：暂无");cards.Add(cardView);}
   Control(view.transform,"Skip",new Vector2(-180,-364),"跳过",()=>Choose(0,true));
   Control(view.transform,"Later",new Vector2(180,-364),"暂缓",()=>{visibility.Defer();Hide();});
   Label(view.transform,"LaterHint",new Vector2(0,-424),new Vector2(1200,62),20,"点击卡牌即可领取 · 暂缓后按L重新打开");
   // The reminder is parented to root, not view, so it can stay visible while the view is hidden.
   reminder=Label(root.transform,"PendingEvolution",Vector2.zero,new Vector2(1100,70),34,"");reminder.rectTransform.anchorMin=reminder.rectTransform.anchorMax=new Vector2(.5f,.72f);reminder.gameObject.SetActive(false);view.SetActive(false);}
 void Show(EvolutionOffer offer,int pending){showing=offer.Id;openedAt=Time.unscaledTime;group.alpha=0;view.SetActive(true);
   title.text=offer.Choices==1?"获得一张随机进化卡":offer.Choices==2?"求生进化 · 二选一":"猎人进化 · 三选一";reason.text=EvolutionRules.SourceName(offer.Source)+" · 待选 "+pending;
   // Cards beyond the offer's choice count are hidden; hunter offers use the red theme and hunter
   // artwork, others green and survivor.
   string set=offer.Team==HuntTeam.Hunters?"hunter":"survivor";for(int i=0;i<cards.Count;i++){var card=cards[i];card.gameObject.SetActive(i<offer.Choices);if(i>=offer.Choices)continue;card.Theme=offer.Team==HuntTeam.Hunters?new Color(1,.20f,.15f):new Color(.35f,1,.40f);
     // Cards are centred 390 apart, e.g. 3 choices sit at -390, 0, 390 and 2 at -195, 195.
     card.Open(new Vector2((i-(offer.Choices-1)*.5f)*390,-2),i);card.GetComponent<Image>().sprite=Art(set+"-frame");card.transform.Find("Icon").GetComponent<Image>().sprite=Art(set+"-icon");card.transform.Find("Classification").GetComponent<TMPro.TextMeshProUGUI>().text=offer.Team==HuntTeam.Hunters?"猎人进化":"求生进化";}}
 /// <summary>
 /// Records the offer as awaiting and defers visibility before submitting, so the modal stays
 /// closed and further clicks are ignored until Update settles the wait; skip always sends index 0.
 /// </summary>
 void Choose(int index,bool skipOffer) { if(!Capturing||showing<=0||awaiting!=0||HuntApi.Plugin==null)return; awaiting=showing;submittedAt=Time.unscaledTime;visibility.Defer();HuntApi.Plugin.SubmitEvolution(skipOffer?CommandKind.EvolutionSkip:CommandKind.EvolutionPick,index,showing);Hide(); }
 /// <summary>
 /// Because the canvas survives scene loads, destroying this component also destroys root.
 /// </summary>
 void Capture(bool value){Capturing=value;HuntUiCursor.Set(HuntUiCursor.Intent.EvolutionModal,value);}void Hide(){Capture(false);if(view)view.SetActive(false);}void OnDisable(){Hide();if(reminder)reminder.gameObject.SetActive(false);}void OnDestroy(){Hide();if(root)Destroy(root);}
 static GameObject Element(Transform parent,string name,Vector2 position,Vector2 size){GameObject o=new(name,typeof(RectTransform));o.transform.SetParent(parent,false);RectTransform r=o.GetComponent<RectTransform>();r.anchorMin=r.anchorMax=r.pivot=new Vector2(.5f,.5f);r.anchoredPosition=position;r.sizeDelta=size;return o;}
 static TMPro.TextMeshProUGUI Label(Transform parent,string name,Vector2 pos,Vector2 size,int fontSize,string text){GameObject o=Element(parent,name,pos,size);TMPro.TextMeshProUGUI l=o.AddComponent<TMPro.TextMeshProUGUI>();HuntUiFont.Register(l);l.fontSize=fontSize;l.alignment=TMPro.TextAlignmentOptions.Center;l.color=new Color(.95f,.92f,.81f);l.raycastTarget=false;l.text=text;return l;}
 /// <summary>
 /// Builds a wooden button with a drop shadow and pressed and hover tints; the highlighted colour
 /// goes above 1 to brighten the sprite.
 /// </summary>
 static Button Control(Transform parent,string name,Vector2 pos,string text,UnityEngine.Events.UnityAction action){GameObject o=Element(parent,name,pos,new Vector2(260,66));Image background=o.AddComponent<Image>();background.sprite=HuntWoodButton.Sprite;background.color=Color.white;Shadow shadow=o.AddComponent<Shadow>();shadow.effectColor=new Color(.12f,.065f,.025f,.95f);shadow.effectDistance=new Vector2(0,-5);shadow.useGraphicAlpha=true;Button button=o.AddComponent<Button>();button.targetGraphic=background;button.onClick.AddListener(action);ColorBlock colors=button.colors;colors.normalColor=Color.white;colors.highlightedColor=new Color(1.16f,1.10f,.95f);colors.pressedColor=new Color(.68f,.55f,.40f);colors.selectedColor=Color.white;colors.fadeDuration=.08f;button.colors=colors;var label=Label(o.transform,"Text",new Vector2(0,1),new Vector2(246,60),25,text);label.color=new Color(1,.94f,.78f);Shadow labelShadow=label.gameObject.AddComponent<Shadow>();labelShadow.effectColor=new Color(.12f,.055f,.02f,.85f);labelShadow.effectDistance=new Vector2(0,-2);return button;}
}
