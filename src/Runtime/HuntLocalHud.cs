/*
 * Draws the local player's combat tray of cooldown rings, aura rings and warning labels.
 * HuntHudContext.Read gates every frame on plugin state, room, game phase, menus, native HUD
 * visibility and the local character. HuntCombatHud.LateUpdate then turns the snapshot into a
 * HuntHudView and narrows its slow and climb flags with native status values. It shows only the
 * parts the view asks for. Ensure builds the UI once, lazily, after the font resolves. An
 * exception hides the tray and is logged once, and OnDestroy destroys the root and every texture
 * and sprite generated here.
 */
using System;
using System.Collections.Generic;
using HuntMod.Core;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Zorro.Core;

namespace HuntMod.Runtime
{
    // Current actor and one live snapshot. Nothing here caches scene objects.
    internal static class HuntHudContext
    {
        // Photon's live actor.
        internal static int Actor
        {
            // Falls back to 0 while Photon has no local player.
            get { return PhotonNetwork.LocalPlayer != null ? PhotonNetwork.LocalPlayer.ActorNumber : 0; }
        }

        // Reads the live avatar last, after every close normal UI had a chance to reject the frame.
        internal static bool Read(out HuntSnapshot state)
        {
            HuntPlugin plugin = HuntApi.Plugin;
            // The out value is assigned before any check, so callers get it even when Read returns
            // false; it may be null.
            state = plugin == null ? null : plugin.CurrentView;
            // The plugin checks short-circuit first, so plugin is never dereferenced when null.
            if (plugin == null || !plugin.isActiveAndEnabled || !plugin.Fresh
                || !plugin.AdapterReady || !PhotonNetwork.InRoom || !CampfireRules.Playing(state)
                || GUIManager.instance == null || GUIManager.InPauseMenu || HuntFlowUi.CapturingInput
                || HuntResultPanel.NativeOpen
                || (PeakHandler.Instance != null && PeakHandler.Instance.isPlayingCinematic)) return false;
            GUIManager gui = GUIManager.instance;
            // A HUD canvas group faded to 0.01 alpha or less counts as hidden, so the tray
            // disappears whenever the native HUD is faded out.
            if (gui.hudCanvas == null || !gui.hudCanvas.isActiveAndEnabled
                || (gui.hudCanvasGroup != null && gui.hudCanvasGroup.alpha <= 0.01f)) return false;
            NativeFlowAdapter adapter = NativeFlowAdapter.Active;
            Character character = Character.localCharacter;
            HuntPlayer self = state.Find(Actor);
            // Requires the snapshot's own entry to be connected, not waiting to revive and on a
            // team, and requires a live, non-warping local character owned by this same actor,
            // with the adapter loaded for it.
            return adapter != null && self != null && self.Connected && !self.PendingRevive && self.Team != HuntTeam.None
                && character != null && character.IsLocal && character.data != null && !character.data.dead && !character.warping
                && character.photonView != null && character.photonView.OwnerActorNr == Actor && adapter.IsLoaded(Actor);
        }
    }

    // HUD-only tray. It never owns an input receiver nor touches gameplay objects.
    internal sealed class HuntCombatHud : MonoBehaviour
    {
        private const int RingFontSize = 21;
        private static readonly Color Obsidian = new Color(0.34f, 0.32f, 0.42f, 1f);
        private static readonly Color Red = new Color(0.96f, 0.25f, 0.25f, 1f);
        private static readonly Color HunterAuraColor = new Color(0.94f, 0.25f, 0.22f, 1f);
        private static readonly Color SurvivorAuraColor = new Color(0.43f, 0.86f, 0.54f, 1f);
        /// <summary>
        /// Holds the segmented aura sprites so OnDestroy can free them and their textures.
        /// </summary>
        private readonly List<Sprite> auraSprites = new List<Sprite>();
        private GameObject root, knife, dart, hunterAura, survivorAura;
        private TextMeshProUGUI knifeCountdown, dartCountdown, slowed, climbCost;
        private TextMeshProUGUI hunterAuraLabel, survivorAuraLabel;
        private Image knifeRemaining, dartRemaining, hunterAuraProgress, survivorAuraProgress;
        private Texture2D ringTexture;
        private Sprite ringSprite;
        /// <summary>
        /// Limits error logging to the first failure in this component's lifetime.
        /// </summary>
        private bool warned;

        private void LateUpdate()
        {
            try
            {
                HuntSnapshot state;
                if (!HuntHudContext.Read(out state)) { Hide(); return; }
                Character character = Character.localCharacter;
                // Read returned true only with a non-null NativeFlowAdapter.Active, so it can be
                // dereferenced here.
                NativeOwnedStatus owned = NativeFlowAdapter.Active.Status;
                HuntHudView view = HuntHudPresentation.Read(state, HuntHudContext.Actor, PhotonNetwork.Time, owned.Owns(character));
                // Keeps the slowed warning only while the native walking multiplier is below 1, so
                // 0.8 shows it and 1.0 hides it.
                view.Slowed = view.Slowed && owned.Walking(character) < 1f;
                // Keeps the climb warning only while the native climbing cost multiplier is above
                // 1.
                view.ClimbCost = view.ClimbCost && owned.ClimbingCost(character) > 1f;
                // When nothing needs showing, the tray hides before Ensure runs, so no UI is built
                // until something is needed.
                if (!view.Knife && !view.Dart && !view.HunterAura && !view.SurvivorAura && !view.Slowed && !view.ClimbCost) { Hide(); return; }
                // Ensure returns false while the font is unresolved; nothing is built, and the
                // next frame tries again.
                if (!Ensure()) return;
                root.SetActive(true);
                knife.SetActive(view.Knife); dart.SetActive(view.Dart);
                hunterAura.SetActive(view.HunterAura); survivorAura.SetActive(view.SurvivorAura);
                // Text is assigned only when it changes, which avoids a TextMeshPro rebuild every
                // frame.
                if (view.Knife) { knifeRemaining.fillAmount = view.KnifeProgress; if (knifeCountdown.text != view.KnifeText) knifeCountdown.text = view.KnifeText; }
                if (view.Dart) { dartRemaining.fillAmount = view.DartProgress; if (dartCountdown.text != view.DartText) dartCountdown.text = view.DartText; }
                if (view.HunterAura) hunterAuraProgress.fillAmount = view.HunterAuraProgress;
                if (view.SurvivorAura) survivorAuraProgress.fillAmount = view.SurvivorAuraProgress;
                slowed.gameObject.SetActive(view.Slowed);
                climbCost.gameObject.SetActive(view.ClimbCost);
            }
            catch (Exception exception)
            {
                Hide();
                if (!warned && HuntApi.Plugin != null) { warned = true; HuntApi.Plugin.Note("[hunt-hud] hidden after local UI error: " + exception.Message); }
            }
        }

        private bool Ensure()
        {
            if (root != null) return true;
            if (HuntUiFont.Resolve() == null) return false; // never create badges with the wrong glyph table
            // Uses its own overlay canvas at sorting order 10010 with constant pixel size, so all
            // offsets below are screen pixels.
            root = new GameObject("HuntMod_CombatHud", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler));
            root.transform.SetParent(transform, false);
            Canvas canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.ScreenSpaceOverlay; canvas.sortingOrder = 10010;
            CanvasScaler scaler = root.GetComponent<CanvasScaler>(); scaler.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize; scaler.scaleFactor = 1f;
            dart = new GameObject("DartCooldown", typeof(RectTransform));
            dart.transform.SetParent(root.transform, false);
            RectTransform dr = dart.GetComponent<RectTransform>(); dr.anchorMin = dr.anchorMax = dr.pivot = new Vector2(0f, 1f);
            // Anchored top-left: the knife ring sits at x=24 and the dart ring at x=132 (24 + 96 +
            // a 12 px gap), both 24 px down.
            dr.anchoredPosition = new Vector2(132f, -24f); dr.sizeDelta = new Vector2(96f, 96f);
            // Must run before the first Ring call, because Ring assigns ringSprite; Ring also
            // defaults its parent to dart, so dart must exist first.
            MakeRing();
            Ring("ObsidianTrack", new Color(Obsidian.r, Obsidian.g, Obsidian.b, 40f / 255f));
            dartRemaining = Ring("CooldownRemaining", Obsidian);
            // Radial fill starts at the top and runs clockwise; LateUpdate drives fillAmount from
            // the view's progress.
            dartRemaining.type = Image.Type.Filled; dartRemaining.fillMethod = Image.FillMethod.Radial360; dartRemaining.fillOrigin = (int)Image.Origin360.Top; dartRemaining.fillClockwise = true;
            // The ring spans 0 to -96 below its top-centre pivot, so a label centred at -48 sits
            // in the middle of the ring.
            dartCountdown = Label(dart.transform, "Seconds", new Vector2(.5f, 1f), new Vector2(0f, -48f), new Vector2(96f, 44f), RingFontSize);
            dartCountdown.color = Color.white;

            knife = new GameObject("KnifeCooldown", typeof(RectTransform));
            knife.transform.SetParent(root.transform, false);
            RectTransform kr = knife.GetComponent<RectTransform>(); kr.anchorMin = kr.anchorMax = kr.pivot = new Vector2(0f, 1f);
            kr.anchoredPosition = new Vector2(24f, -24f); kr.sizeDelta = new Vector2(96f, 96f);
            Ring("KnifeTrack", new Color(Obsidian.r, Obsidian.g, Obsidian.b, 40f / 255f), knife.transform);
            knifeRemaining = Ring("KnifeRemaining", Obsidian, knife.transform);
            knifeRemaining.type = Image.Type.Filled; knifeRemaining.fillMethod = Image.FillMethod.Radial360; knifeRemaining.fillOrigin = (int)Image.Origin360.Top; knifeRemaining.fillClockwise = true;
            knifeCountdown = Label(knife.transform, "Seconds", new Vector2(.5f, 1f), new Vector2(0f, -48f), new Vector2(96f, 44f), RingFontSize);
            knifeCountdown.color = Color.white;

            // The hunter aura ring sits one row below the cooldown rings, at y=-132; the survivor
            // aura ring uses the top-left slot at (24, -24).
            hunterAura = BuildAuraRing("HunterAlliance", new Vector2(24f, -132f), HunterAuraColor, "联合\n狩猎",
                out hunterAuraProgress, out hunterAuraLabel);
            survivorAura = BuildAuraRing("SurvivorBond", new Vector2(24f, -24f), SurvivorAuraColor, "结伴\n效应",
                out survivorAuraProgress, out survivorAuraLabel);

            // Both warnings are centred horizontally at 72% of screen height, with climb cost one
            // 46 px line below.
            slowed = Label(root.transform, "Slowed", new Vector2(.5f, .72f), Vector2.zero, new Vector2(600f, 46f), 34);
            slowed.color = Red; slowed.text = "被减速";
            climbCost = Label(root.transform, "ClimbCost", new Vector2(.5f, .72f), new Vector2(0f, -46f), new Vector2(600f, 46f), 34);
            climbCost.color = Red; climbCost.text = "攀爬消耗增加";
            // The tray starts inactive; LateUpdate activates it only on frames with something to
            // show.
            root.SetActive(false);
            return true;
        }

        private void MakeRing()
        {
            Color32[] pixels = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    // Samples at pixel centres, so distance is measured from the exact texture
                    // centre at (64, 64).
                    float dx = x + .5f - 64f, dy = y + .5f - 64f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Alpha ramps over one pixel at each edge, giving an antialiased annulus
                    // between radii 44.64 and 62: distance 50 is fully opaque, 44.9 gives about
                    // 0.26, and 62.5 gives 0.
                    float outer = Mathf.Clamp01(62f - distance), inner = Mathf.Clamp01(distance - 44.640003f);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(outer * inner * 255f));
                }
            ringTexture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            ringTexture.name = "HuntMod_ObsidianRing"; ringTexture.hideFlags = HideFlags.DontSave;
            ringTexture.wrapMode = TextureWrapMode.Clamp; ringTexture.filterMode = FilterMode.Bilinear;
            // Apply with makeNoLongerReadable=true uploads the pixels and drops the CPU copy.
            ringTexture.SetPixels32(pixels); ringTexture.Apply(false, true);
            ringSprite = Sprite.Create(ringTexture, new Rect(0f, 0f, 128f, 128f), new Vector2(.5f, .5f));
            ringSprite.name = "HuntMod_ObsidianRingSprite"; ringSprite.hideFlags = HideFlags.DontSave;
        }

        private Image Ring(string name, Color color, Transform owner = null)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(Image));
            // Rings default to the dart object, so the knife's track and fill pass knife.transform
            // explicitly.
            go.transform.SetParent(owner == null ? dart.transform : owner, false);
            RectTransform rect = go.GetComponent<RectTransform>(); rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(.5f, 1f);
            rect.sizeDelta = new Vector2(96f, 96f);
            Image image = go.GetComponent<Image>(); image.sprite = ringSprite; image.color = color; image.raycastTarget = false;
            return image;
        }

        private GameObject BuildAuraRing(string name, Vector2 position, Color color, string text,
            out Image progress, out TextMeshProUGUI label)
        {
            GameObject ring = new GameObject(name, typeof(RectTransform));
            ring.transform.SetParent(root.transform, false);
            RectTransform rect = ring.GetComponent<RectTransform>();
            rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0f, 1f);
            rect.anchoredPosition = position; rect.sizeDelta = new Vector2(96f, 96f);
            GameObject trackGo = new GameObject("TransparentTrack", typeof(RectTransform), typeof(Image));
            Image track = trackGo.GetComponent<Image>(); track.transform.SetParent(ring.transform, false);
            RectTransform trackRect = track.rectTransform;
            trackRect.anchorMin = trackRect.anchorMax = trackRect.pivot = new Vector2(.5f, .5f);
            trackRect.anchoredPosition = Vector2.zero; trackRect.sizeDelta = new Vector2(96f, 96f);
            // The segment count is chosen by name: "HunterAlliance" gets 2 arcs and any other name
            // gets 3.
            Sprite trackSprite = SegmentedSprite(name == "HunterAlliance" ? 2 : 3);
            track.sprite = trackSprite;
            track.color = new Color(color.r, color.g, color.b, 40f / 255f); track.raycastTarget = false;
            GameObject pulse = new GameObject("AuraLayers", typeof(RectTransform), typeof(Image));
            progress = pulse.GetComponent<Image>(); progress.transform.SetParent(ring.transform, false);
            RectTransform pulseRect = progress.rectTransform;
            pulseRect.anchorMin = pulseRect.anchorMax = pulseRect.pivot = new Vector2(.5f, .5f);
            pulseRect.anchoredPosition = Vector2.zero; pulseRect.sizeDelta = new Vector2(96f, 96f);
            // Track and progress share one sprite, so the coloured fill covers exactly the same
            // arcs and gaps as the faint track.
            progress.sprite = trackSprite;
            progress.color = color; progress.raycastTarget = false; progress.type = Image.Type.Filled;
            // The fill starts on the Left, matching angle 0 in SegmentedSprite, so segment
            // boundaries line up with the fill origin.
            progress.fillMethod = Image.FillMethod.Radial360; progress.fillOrigin = (int)Image.Origin360.Left;
            progress.fillClockwise = true;
            label = Label(ring.transform, "Name", new Vector2(.5f, .5f), Vector2.zero, new Vector2(92f, 44f), RingFontSize);
            // Rich text is switched back on after Label disables it, so the line-height tag takes
            // effect on the two-line name.
            label.color = Color.white; label.text = "<line-height=21>" + text + "</line-height>"; label.richText = true;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            return ring;
        }

        private Sprite SegmentedSprite(int segments)
        {
            // With 2 segments each sector is 180°, and with 3 segments it is 120°.
            Color[] pixels = new Color[128 * 128]; float sector = 360f / segments;
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float dx = x + .5f - 64f, dy = y + .5f - 64f;
                    float distance = Mathf.Sqrt(dx * dx + dy * dy);
                    // Atan2(dy, -dx) measures angle from the left side; Repeat maps the result
                    // into [0, 360).
                    float angle = Mathf.Repeat(Mathf.Atan2(dy, -dx) * Mathf.Rad2Deg, 360f);
                    float local = angle % sector;
                    float coverage = Mathf.Clamp01(62f - distance) * Mathf.Clamp01(distance - 44.640003f);
                    // Clears 4° on each side of every boundary, leaving 8° gaps, so each of 3
                    // segments shows a 112° arc.
                    if (local < 4f || local > sector - 4f) coverage = 0f;
                    pixels[y * 128 + x] = new Color(1f, 1f, 1f, coverage);
                }
            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            texture.name = "Hunt_Aura_" + segments; texture.wrapMode = TextureWrapMode.Clamp;
            texture.filterMode = FilterMode.Bilinear; texture.SetPixels(pixels); texture.Apply(false, true);
            Sprite sprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(.5f, .5f));
            // Recorded so OnDestroy frees both the sprite and its texture, since neither belongs
            // to a GameObject.
            auraSprites.Add(sprite); return sprite;
        }

        private static TextMeshProUGUI Label(Transform owner, string name, Vector2 anchor, Vector2 position, Vector2 size, int fontSize)
        {
            GameObject go = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
            go.transform.SetParent(owner, false);
            TextMeshProUGUI label = go.GetComponent<TextMeshProUGUI>();
            HuntUiFont.Register(label);
            // Rich text is off by default so view strings render literally; aura labels opt back
            // in.
            label.fontSize = fontSize; label.alignment = TextAlignmentOptions.Center; label.raycastTarget = false; label.richText = false;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.rectTransform.anchorMin = label.rectTransform.anchorMax = anchor;
            label.rectTransform.anchoredPosition = position; label.rectTransform.sizeDelta = size;
            return label;
        }

        private void Hide()
        {
            if (root != null) root.SetActive(false);
        }

        /// <summary>
        /// Only hides; the built objects are kept and reused when the component is enabled again.
        /// </summary>
        private void OnDisable() { Hide(); }
        private void OnDestroy()
        {
            Hide();
            // Destroying root removes all child rings and labels; the generated sprites and
            // textures are separate assets and are destroyed explicitly below.
            if (root != null) Destroy(root);
            foreach (Sprite sprite in auraSprites)
                if (sprite != null) { if (sprite.texture != null) Destroy(sprite.texture); Destroy(sprite); }
            auraSprites.Clear();
            if (ringSprite != null) Destroy(ringSprite);
            if (ringTexture != null) Destroy(ringTexture);
        }
    }
}
