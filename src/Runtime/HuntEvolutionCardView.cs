/*
 * Animates one selectable card on unscaled time, so it keeps moving while game time is paused or
 * scaled. Open resets all motion state, adds any missing CanvasGroup or Outline, and schedules a
 * staggered entrance. The pointer handlers track hover and pass left clicks to Click. Update then
 * eases scale, lift, dim, outline glow and an icon bob toward targets chosen from Selected,
 * hovered and OtherSelected, which callers set along with Theme. Update does nothing until Open
 * has set Rect and group.
 */
using System;
using HuntMod.Core;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Zorro.Core;

namespace HuntMod.Runtime
{
    internal sealed class HuntEvolutionCardView : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, IPointerClickHandler
    {
        internal Action Click;
        internal RectTransform Rect, Icon;
        internal Vector2 Home;
        internal bool Selected, OtherSelected;
        internal Color Theme;
        private CanvasGroup group; private Outline edge; private bool hovered; private float appearAt, scale = 1f, lift, dim;

        internal void Open(Vector2 home, int index)
        {
            Rect = GetComponent<RectTransform>(); group = GetComponent<CanvasGroup>(); if (group == null) group = gameObject.AddComponent<CanvasGroup>();
            edge = GetComponent<Outline>(); if (edge == null) edge = gameObject.AddComponent<Outline>();
            edge.effectDistance = new Vector2(3f, -3f); edge.useGraphicAlpha = true;
            // Staggers entrances by 0.07 s per index; card 2 starts 0.14 s after card 0.
            Home = home; appearAt = Time.unscaledTime + index * .07f; hovered = Selected = OtherSelected = false; scale = 1f; lift = dim = 0f;
            // Starts invisible so the card cannot flash at full alpha before its delayed entrance
            // begins.
            group.alpha = 0f;
        }
        public void OnPointerEnter(PointerEventData data) { hovered = true; }
        public void OnPointerExit(PointerEventData data) { hovered = false; }
        public void OnPointerClick(PointerEventData data) { if (data.button != PointerEventData.InputButton.Left) return; if (Click != null) Click(); }

        /// <summary>
        /// Back-out easing that overshoots before settling: t=0 gives 0, t=1 gives 1, and t=0.8
        /// gives about 1.046, so the card rises slightly past Home before dropping back.
        /// </summary>
        private static float OutBack(float t) { const float s = 1.70158f; float v = t - 1f; return 1f + (s + 1f) * v * v * v + s * v * v; }
        private void Update()
        {
            if (Rect == null || group == null) return;
            float time = Time.unscaledTime;
            float appear = Mathf.Clamp01((time - appearAt) / .45f), quad = 1f - (1f - appear) * (1f - appear);
            // Exponential smoothing that does not depend on frame rate; capping delta at 0.05 s
            // limits one slow frame to about half the remaining distance (1 - e^-0.7 ≈ 0.50).
            float ease = 1f - Mathf.Exp(-14f * Mathf.Min(Time.unscaledDeltaTime, .05f));
            // Target priority is Selected, then hovered, then OtherSelected, so a hovered card
            // among others that are selected still grows instead of shrinking.
            scale = Mathf.Lerp(scale, Selected ? 1.07f : hovered ? 1.045f : OtherSelected ? .95f : 1f, ease);
            lift = Mathf.Lerp(lift, Selected ? 22f : hovered ? 14f : 0f, ease);
            dim = Mathf.Lerp(dim, OtherSelected && !hovered ? .42f : 0f, ease);
            // At appear=0 the card sits 110 px below Home; the lift of up to 22 px is added on
            // top.
            Rect.anchoredPosition = Home + new Vector2(0f, (1f - OutBack(appear)) * -110f + lift);
            Rect.localScale = Vector3.one * scale * Mathf.Lerp(.92f, 1f, quad);
            group.alpha = quad * (1f - dim);
            edge.effectColor = new Color(Theme.r, Theme.g, Theme.b, Selected ? .75f + .25f * Mathf.Sin(time * 3.2f) : hovered ? .5f : 0f);
            if (Icon != null) Icon.anchoredPosition = new Vector2(0f, 16.875f + (hovered || Selected ? Mathf.Sin(time * 2.6f) * 4f : 0f));
        }
    }
}
