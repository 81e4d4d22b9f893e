// Stand-in for Unity's UI layer (UnityEngine.Events, UnityEngine.EventSystems, UnityEngine.UI, Canvas, CanvasGroup):
// plain components holding the values the callers set. Nothing is laid out or drawn; a click is made by invoking the
// control's event (button.onClick.Invoke(), toggle.isOn = x). Not Unity.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool overrideSorting { get; set; }
        public float scaleFactor { get; set; } = 1f;
        /// <summary>
        /// Empty here, so no layout or canvas rebuild happens. Unity updates all canvases when this
        /// is called.
        /// </summary>
        public static void ForceUpdateCanvases() { }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public abstract class UnityEventBase
    {
        public abstract int ListenerCount { get; }
    }

    /// <summary>Runtime listeners only; Invoke calls them in the order they were added.</summary>
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        [NonSerialized] List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) (calls ??= new List<UnityAction>()).Add(call); }
        public void RemoveListener(UnityAction call) { calls?.Remove(call); }
        public void RemoveAllListeners() { calls?.Clear(); }
        public void Invoke() { if (calls == null) return; foreach (UnityAction c in calls.ToArray()) c(); }
        public override int ListenerCount => calls?.Count ?? 0;
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) (calls ??= new List<UnityAction<T0>>()).Add(call); }
        public void RemoveListener(UnityAction<T0> call) { calls?.Remove(call); }
        public void RemoveAllListeners() { calls?.Clear(); }
        public void Invoke(T0 arg0) { if (calls == null) return; foreach (UnityAction<T0> c in calls.ToArray()) c(arg0); }
        public override int ListenerCount => calls?.Count ?? 0;
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() => isActiveAndEnabled;
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { currentInputModule = null; }
        public BaseInputModule currentInputModule { get; set; }
    }
    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public InputButton button { get; set; }
        public Vector2 position { get; set; }
    }

    /// <summary>EventSystem.current is the last one enabled, until it is disabled.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();
        static EventSystem currentSystem;
        public static EventSystem current
        {
            get => currentSystem != null ? currentSystem : null;
            set { currentSystem = value; if (value == null) enabledSystems.Clear(); }
        }
        void OnEnable() { enabledSystems.Add(this); if (currentSystem == null) currentSystem = this; }
        void OnDisable() { enabledSystems.Remove(this); if (currentSystem == this) currentSystem = enabledSystems.Count > 0 ? enabledSystems[enabledSystems.Count - 1] : null; }
    }
    public abstract class BaseInputModule : UIBehaviour { }
    public abstract class PointerInputModule : BaseInputModule { }
    public class StandaloneInputModule : PointerInputModule { }
    public abstract class BaseRaycaster : UIBehaviour { }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public virtual bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => transform as RectTransform;
        public Material material { get; set; }
    }
    public abstract class MaskableGraphic : Graphic { public bool maskable { get; set; } = true; }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public enum FillMethod { Horizontal, Vertical, Radial90, Radial180, Radial360 }
        public enum Origin360 { Bottom, Right, Top, Left }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
        public FillMethod fillMethod { get; set; } = FillMethod.Radial360;
        public float fillAmount { get => fill; set => fill = Mathf.Clamp01(value); }
        float fill = 1f;
        public bool fillClockwise { get; set; } = true;
        public int fillOrigin { get; set; }
        public bool preserveAspect { get; set; }
    }
    public class RawImage : MaskableGraphic { public Texture texture { get; set; } }

    [RequireComponent(typeof(RectTransform))]
    public sealed class GraphicRaycaster : BaseRaycaster { }

    /// <summary>
    /// In Unity the scaler computes a scale from the screen and reference resolution and applies it
    /// to the Canvas. Here nothing is computed, scaleFactor only holds the value set, and
    /// Canvas.scaleFactor is never touched.
    /// </summary>
    [RequireComponent(typeof(Canvas))]
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
        public float matchWidthOrHeight { get; set; }
        public float scaleFactor { get; set; } = 1f;
    }

    public abstract class BaseMeshEffect : UIBehaviour { }
    public class Shadow : BaseMeshEffect
    {
        public Color effectColor { get; set; } = new Color(0, 0, 0, 0.5f);
        public Vector2 effectDistance { get; set; } = new Vector2(1, -1);
        public bool useGraphicAlpha { get; set; } = true;
    }
    public class Outline : Shadow { }

    public struct ColorBlock
    {
        public Color normalColor { get; set; }
        public Color highlightedColor { get; set; }
        public Color pressedColor { get; set; }
        public Color selectedColor { get; set; }
        public Color disabledColor { get; set; }
        public float colorMultiplier { get; set; }
        public float fadeDuration { get; set; }
        public static ColorBlock defaultColorBlock => new ColorBlock { normalColor = Color.white, highlightedColor = Color.white, pressedColor = Color.white, selectedColor = Color.white, disabledColor = Color.white, colorMultiplier = 1f, fadeDuration = 0.1f };
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic { get; set; }
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>
        /// Unity's IsInteractable also returns false when a parent CanvasGroup has interactable set
        /// to false. This stub reads only its own flag, so CanvasGroup settings never block a
        /// control.
        /// </summary>
        public bool IsInteractable() => interactable;
    }

    /// <summary>
    /// Unity's Button handles pointer clicks and submit events itself. This stub implements no
    /// handler, so onClick runs only when a caller invokes it directly.
    /// </summary>
    public class Button : Selectable
    {
        [Serializable] public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent clicked = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => clicked; set => clicked = value; }
    }

    public class Toggle : Selectable
    {
        [Serializable] public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public Graphic graphic;
        bool on;
        /// <summary>Setting a new value raises onValueChanged.</summary>
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
        public void SetIsOnWithoutNotify(bool value) { on = value; }
    }
}
