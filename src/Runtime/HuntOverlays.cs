/*
 * Draws two screen overlays in each LateUpdate from the hunt snapshot. The first shows role tags
 * above the other players' heads, and the second is a red marker toward the local player's trace
 * target. Both read through HuntHudContext.Read and hide their canvas when it fails, when there is
 * no main camera, or when there is nothing to draw. Each component builds its canvas lazily under
 * its own GameObject the first time it is needed and destroys it in OnDestroy, so disabling only
 * hides the canvas.
 */
using System.Collections.Generic;
using HuntMod.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace HuntMod.Runtime
{
    // Role tags over the other players. They hide whenever the combat tray does.
    internal sealed class HuntIdentityLabels : MonoBehaviour
    {
        private static readonly Color Hunter = new Color(.941f, .392f, .388f), Survivor = new Color(.569f, .827f, .631f);
        private readonly Dictionary<int, TextMeshProUGUI> labels = new Dictionary<int, TextMeshProUGUI>();
        private GameObject root;

        private void LateUpdate()
        {
            HuntSnapshot state;
            Camera view = Camera.main;
            // Ensure keeps failing until HuntUiFont resolves a font, so no labels are made without
            // one.
            if (!HuntHudContext.Read(out state) || view == null || !Ensure()) { Hide(); return; }
            root.SetActive(true);
            // Every label is hidden first and only those placed this frame are shown again, so
            // players who left, died or went behind the camera drop out with no extra bookkeeping.
            foreach (TextMeshProUGUI label in labels.Values) label.gameObject.SetActive(false);
            foreach (HuntPlayer player in state.Players)
            {
                // Identity is empty outside a match and for teamless or pending-revive players. The
                // local player gets no tag over its own head.
                string tag = HuntHudPresentation.Identity(state, player.Actor);
                Character ch = tag.Length == 0 || player.Actor == HuntHudContext.Actor ? null : NativeFlowAdapter.Find(player.Actor);
                if (ch == null || ch.data == null || ch.data.dead || ch.warping) continue;
                // Viewport x and y run from 0 to 1 across the screen, so they serve directly as
                // anchors. For example, (0.5, 0.5) puts the tag at screen centre.
                Vector3 head = ch.Head + Vector3.up * .5f, point = view.WorldToViewportPoint(head);
                // A tag behind the camera is not drawn.
                if (point.z <= 0f) continue;
                TextMeshProUGUI tagLabel = Label(player.Actor);
                tagLabel.rectTransform.anchorMin = tagLabel.rectTransform.anchorMax = new Vector2(point.x, point.y);
                if (tagLabel.text != tag) tagLabel.text = tag;
                // Hunters get the red tint and everyone else the green one.
                tagLabel.color = player.Team == HuntTeam.Hunters ? Hunter : Survivor;
                tagLabel.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// Builds nothing and returns false while there is no font. The canvas sorts at 10000,
        /// below the trace marker's 10005.
        /// </summary>
        private bool Ensure()
        {
            if (root != null) return true;
            if (HuntUiFont.Resolve() == null) return false;
            root = new GameObject("HuntMod_IdentityLabels", typeof(RectTransform), typeof(Canvas));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 10000;
            root.SetActive(false);
            return true;
        }

        /// <summary>
        /// One label per actor, made on first use and kept for the component's lifetime.
        /// </summary>
        private TextMeshProUGUI Label(int actor)
        {
            TextMeshProUGUI label;
            if (labels.TryGetValue(actor, out label)) return label;
            GameObject go = new GameObject("Identity" + actor, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(root.transform, false);
            label = go.GetComponent<TextMeshProUGUI>(); HuntUiFont.Register(label);
            // Rich text is off so a tag shows exactly as written, and raycastTarget is off so
            // labels never catch clicks.
            label.fontSize = 22; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false; label.richText = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            // The bottom-centre pivot puts the 200 by 30 box centred just above its anchor point.
            label.rectTransform.pivot = new Vector2(.5f, 0f); label.rectTransform.anchoredPosition = Vector2.zero; label.rectTransform.sizeDelta = new Vector2(200f, 30f);
            labels.Add(actor, label);
            return label;
        }

        private void Hide() { if (root != null) root.SetActive(false); }
        private void OnDisable() { Hide(); }
        private void OnDestroy() { if (root != null) Destroy(root); }
    }

    // The hunter's marker toward the nearest survivor's last sampled position: a diamond where it
    // projects on screen, otherwise a bar on the screen edge pointing at it.
    internal sealed class HuntTraceHud : MonoBehaviour
    {
        private const float Margin = 48f;
        private GameObject root;
        private RectTransform area, marker;

        private void LateUpdate()
        {
            HuntSnapshot state;
            Camera view = Camera.main;
            // A trace is read only when the context yields a snapshot and a camera exists.
            // HuntTraceRules.Read then decides for this actor and time whether there is one.
            HuntTrace trace = HuntHudContext.Read(out state) && view != null ? HuntTraceRules.Read(state, HuntHudContext.Actor, PhotonNetwork.Time) : null;
            if (trace == null) { Hide(); return; }
            Ensure();
            Vector3 point = view.WorldToViewportPoint(new Vector3(trace.Position.X, trace.Position.Y, trace.Position.Z));
            Rect size = area.rect;
            // Project gets the viewport point with its depth, the canvas size in pixels and the
            // 48-pixel margin. It returns either an on-screen spot or an edge placement with an
            // angle.
            TraceMarkerView mark = TraceMarkerLayout.Project(point.x, point.y, point.z, size.width, size.height, Margin);
            if (!mark.Visible) { Hide(); return; }
            // The canvas is in screen pixels from the lower-left corner, the frame Project uses.
            // Angle 0 points along +y, so the edge bar's long side points at the target.
            marker.anchoredPosition = new Vector2(mark.X, mark.Y);
            // The on-screen marker is a 24-pixel square turned 45 degrees into a diamond. The edge
            // bar is 12 by 34 and turned by Project's angle.
            marker.localEulerAngles = new Vector3(0f, 0f, mark.Edge ? mark.Angle : 45f);
            marker.sizeDelta = mark.Edge ? new Vector2(12f, 34f) : new Vector2(24f, 24f);
            root.SetActive(true);
        }

        private void Ensure()
        {
            if (root != null) return;
            root = new GameObject("HuntMod_TraceHud", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 10005;
            // Constant pixel size at scale 1 keeps canvas units equal to screen pixels, which the
            // placement from Project relies on.
            CanvasScaler scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = 1f;
            area = root.GetComponent<RectTransform>();
            GameObject go = new GameObject("Marker", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(root.transform, false);
            // Lower-left anchors make anchoredPosition a pixel offset from that corner, and the
            // centre pivot centres the marker on the point.
            marker = go.GetComponent<RectTransform>(); marker.anchorMin = marker.anchorMax = Vector2.zero; marker.pivot = new Vector2(.5f, .5f);
            Image image = go.GetComponent<Image>(); image.color = new Color(.96f, .25f, .25f, .9f); image.raycastTarget = false;
            // The canvas starts hidden, and LateUpdate shows it only after placing the marker.
            root.SetActive(false);
        }

        private void Hide() { if (root != null) root.SetActive(false); }
        private void OnDisable() { Hide(); }
        private void OnDestroy() { if (root != null) Destroy(root); }
    }
}
