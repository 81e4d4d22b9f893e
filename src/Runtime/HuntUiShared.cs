using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace HuntMod.Runtime
{
    /// <summary>
    /// Every mod label uses the game's own prompt-text font. It is null until GUIManager has one,
    /// which keeps each UI from building until then.
    /// </summary>
    internal static class HuntUiFont
    {
        private static TMP_FontAsset font;
        /// <summary>
        /// Every label Register has seen. HuntUiFontDriver re-applies the font to them and drops the
        /// destroyed ones.
        /// </summary>
        internal static readonly List<TextMeshProUGUI> Labels = new List<TextMeshProUGUI>();

        /// <summary>
        /// Cached once found and looked up again only after the asset is gone, so the readiness
        /// probe that runs twice a second stays cheap.
        /// </summary>
        internal static TMP_FontAsset Resolve()
        {
            if (font == null && GUIManager.instance != null && GUIManager.instance.interactPromptText != null) font = GUIManager.instance.interactPromptText.font;
            return font;
        }

        /// <summary>
        /// Gives the label the font (some callers never set it themselves) and remembers it.
        /// </summary>
        internal static void Register(TextMeshProUGUI label)
        {
            TMP_FontAsset current = Resolve();
            if (current != null) label.font = current;
            Labels.Add(label);
        }
    }

    internal sealed class HuntUiFontDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            // Unity's == makes a destroyed label equal null, so torn-down UIs drop out here.
            HuntUiFont.Labels.RemoveAll(label => label == null);
            TMP_FontAsset font = HuntUiFont.Resolve();
            if (font == null) return;
            foreach (TextMeshProUGUI label in HuntUiFont.Labels) if (label.font != font) label.font = font;
        }
    }

    /// <summary>
    /// The shared cursor claim. The cursor shows and is unlocked while any requester holds a claim;
    /// the state from before the first claim comes back when the last one is released.
    /// </summary>
    internal static class HuntUiCursor
    {
        internal enum Intent { Flow, EvolutionModal }
        private static readonly HashSet<Intent> claims = new HashSet<Intent>();
        private static bool savedVisible;
        private static CursorLockMode savedLockState;

        /// <summary>
        /// The owners call this every frame, so a standing claim frees the cursor again even if the
        /// game locked it in between.
        /// </summary>
        internal static void Set(Intent requester, bool value)
        {
            bool claimed = claims.Count > 0;
            if (value) claims.Add(requester); else claims.Remove(requester);
            if (claims.Count > 0)
            {
                if (!claimed) { savedVisible = Cursor.visible; savedLockState = Cursor.lockState; }
                Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            }
            else if (claimed) { Cursor.visible = savedVisible; Cursor.lockState = savedLockState; }
        }
    }

    /// <summary>
    /// The evolution modal's button background. The art is a blank placeholder, made once and kept
    /// across scenes.
    /// </summary>
    internal static class HuntWoodButton
    {
        private static UnityEngine.Sprite sprite;
        internal static UnityEngine.Sprite Sprite
        {
            get
            {
                if (sprite != null) return sprite;
                Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
                texture.name = "HuntMod_WoodButton"; texture.hideFlags = HideFlags.DontSave;
                texture.SetPixels(new Color[16]); texture.Apply(false, true);
                sprite = UnityEngine.Sprite.Create(texture, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
                sprite.hideFlags = HideFlags.DontSave;
                return sprite;
            }
        }
    }
}
