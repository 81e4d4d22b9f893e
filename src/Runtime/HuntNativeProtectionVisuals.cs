/*
 * Tints protected players' body materials gold, with a glow strength tied to their remaining
 * protection time, and keeps the local stamina bar's shield icon on while the observed character
 * is protected. Render runs from two paths: Step passes the caller's snapshot, and LateStep,
 * driven each LateUpdate by NativeProtectionGlowDriver, passes the plugin's current view or null
 * when the plugin is not live. The static active field joins the two paths, so the late pass
 * renders for whichever instance last called Step. Each render collects the customizations it
 * painted, hands glow back to the game for those that dropped out, and makes the new set the held
 * set. Restore undoes both the glow and the shield.
 */
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    internal sealed class NativeProtectionVisuals
    {
        /// <summary>
        /// Customizations painted by the last Render, each mapped to its character, so the next
        /// Render can release the ones that are no longer protected.
        /// </summary>
        private readonly Dictionary<CharacterCustomization, Character> held =
            new Dictionary<CharacterCustomization, Character>();

        /// <summary>
        /// Resolved by reflection once; when it is null, releasing glow or the shield treats every
        /// character as not invincible.
        /// </summary>
        private static readonly FieldInfo Invincible = typeof(CharacterData).GetField(
            "isInvincible",
            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

        /// <summary>
        /// Static field read by reflection and cast to int as a shader property id; if this or
        /// StatusColor is missing, Render paints nothing and only releases.
        /// </summary>
        private static readonly FieldInfo Glow = typeof(CharacterCustomization).GetField(
            "StatusGlow",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly FieldInfo StatusColor = typeof(CharacterCustomization).GetField(
            "StatusColor",
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

        private static readonly Color Gold = new Color(0.9f, 0.59f, 0.035f);

        /// <summary>
        /// The shield object this code switched on itself, kept so it can be handed back later;
        /// null while nothing is forced on.
        /// </summary>
        private static GameObject heldShield;
        private static NativeProtectionVisuals active;

        /// <summary>
        /// True for a character with data that is neither dead nor warping.
        /// </summary>
        private static bool Body(Character ch)
        {
            return ch != null && ch.data != null && !ch.data.dead && !ch.warping;
        }

        /// <summary>
        /// Recording this instance as active is what lets LateStep repaint it later in the frame.
        /// </summary>
        internal void Step(HuntSnapshot state, double now)
        {
            active = this;
            Render(state, now);
        }

        /// <summary>
        /// Re-renders after the game's own updates. A null state makes Render paint nothing, so
        /// every held glow is released once the plugin stops being enabled, fresh and
        /// adapter-ready.
        /// </summary>
        internal static void LateStep()
        {
            if (active == null) return;
            HuntPlugin plugin = HuntApi.Plugin;
            HuntSnapshot state = plugin != null
                && plugin.isActiveAndEnabled
                && plugin.Fresh
                && plugin.AdapterReady
                    ? plugin.CurrentView
                    : null;
            active.Render(state, PhotonNetwork.Time);
        }

        private void Render(HuntSnapshot state, double now)
        {
            Dictionary<CharacterCustomization, Character> visible =
                new Dictionary<CharacterCustomization, Character>();

            if (state != null && Glow != null && StatusColor != null)
            {
                foreach (HuntPlayer player in state.Players)
                {
                    // Remaining protection time. Zero or less skips the player; otherwise Clamp01
                    // gives full glow at one second or more and a fade below it, so 0.4 s left
                    // gives glow 0.4.
                    float seconds = LocalCombatEffects.ProtectionVisualSeconds(
                        state,
                        player.Actor,
                        now);
                    if (seconds <= 0f) continue;
                    Character ch = NativeFlowAdapter.Find(player.Actor);
                    if (!Body(ch)
                        || ch.refs == null
                        || ch.refs.customization == null) continue;
                    CharacterCustomization customization = ch.refs.customization;
                    if (customization.refs == null
                        || customization.refs.PlayerRenderers == null) continue;
                    // Recorded before painting, so the customization counts as held even if some
                    // of its renderers or materials are null.
                    visible[customization] = ch;
                    foreach (Renderer renderer in customization.refs.PlayerRenderers)
                    {
                        if (renderer == null) continue;
                        foreach (Material material in renderer.materials)
                        {
                            if (material == null) continue;
                            material.SetColor(
                                (int)StatusColor.GetValue(null),
                                Gold);
                            material.SetFloat(
                                (int)Glow.GetValue(null),
                                Mathf.Clamp01(seconds));
                        }
                    }
                }
            }

            // Releases customizations held last time but not painted now; Unity's null check skips
            // destroyed ones.
            foreach (KeyValuePair<CharacterCustomization, Character> pair in held)
            {
                if (pair.Key == null || visible.ContainsKey(pair.Key)) continue;
                ReleaseGlow(pair.Key, pair.Value);
            }
            // The held set is rebuilt after the loop rather than changed while it is being
            // enumerated.
            held.Clear();
            foreach (KeyValuePair<CharacterCustomization, Character> pair in visible)
            {
                held.Add(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Hands the status glow back through the game's PulseStatus, at 1 when the living body is
        /// invincible and at 0 otherwise.
        /// </summary>
        private static void ReleaseGlow(
            CharacterCustomization customization,
            Character body)
        {
            bool immune = Body(body)
                && Invincible != null
                && (bool)Invincible.GetValue(body.data);
            customization.PulseStatus(Gold, immune ? 1f : 0f);
        }

        /// <summary>
        /// Called from the StaminaBar.Update postfix. For example, if the local player is protected
        /// and the shield is hidden, it is shown and remembered; once protection ends, or a
        /// different bar appears, ReleaseBar hands it back.
        /// </summary>
        internal static void UpdateBar(
            StaminaBar bar,
            HuntSnapshot state,
            double now)
        {
            Character local = Character.observedCharacter;
            bool protectedLocal = Body(local)
                && local.photonView != null
                && LocalCombatEffects.ProtectionVisualSeconds(
                    state,
                    local.photonView.OwnerActorNr,
                    now) > 0f;
            GameObject shield = bar == null ? null : bar.shield;
            if (heldShield != null)
            {
                if (heldShield != shield || !protectedLocal) ReleaseBar();
            }
            if (!protectedLocal || shield == null) return;
            // Only a shield this code had to switch on is claimed, so a shield that was already
            // visible is never turned off by ReleaseBar.
            if (!shield.activeSelf)
            {
                shield.SetActive(true);
                heldShield = shield;
            }
        }

        /// <summary>
        /// Clears heldShield before acting, then leaves the shield on only if the observed
        /// character is invincible.
        /// </summary>
        private static void ReleaseBar()
        {
            GameObject shield = heldShield;
            heldShield = null;
            if (shield == null) return;
            Character local = Character.observedCharacter;
            shield.SetActive(
                local != null
                && local.data != null
                && Invincible != null
                && (bool)Invincible.GetValue(local.data));
        }

        internal void Restore()
        {
            ReleaseBar();
            foreach (KeyValuePair<CharacterCustomization, Character> pair in held)
            {
                if (pair.Key != null) ReleaseGlow(pair.Key, pair.Value);
            }
            held.Clear();
            // A newer instance that already took over active keeps running.
            if (ReferenceEquals(active, this)) active = null;
        }
    }

    /// <summary>
    /// Runs LateStep once per frame from LateUpdate.
    /// </summary>
    internal sealed class NativeProtectionGlowDriver : MonoBehaviour
    {
        private void LateUpdate()
        {
            NativeProtectionVisuals.LateStep();
        }
    }

    /// <summary>
    /// Postfix on StaminaBar.Update, using the same plugin readiness gate as LateStep.
    /// </summary>
    [HarmonyPatch(typeof(StaminaBar), "Update")]
    internal static class HuntProtectionBar
    {
        private static void Postfix(StaminaBar __instance)
        {
            HuntPlugin plugin = HuntApi.Plugin;
            HuntSnapshot state = plugin != null
                && plugin.isActiveAndEnabled
                && plugin.Fresh
                && plugin.AdapterReady
                    ? plugin.CurrentView
                    : null;
            NativeProtectionVisuals.UpdateBar(__instance, state, PhotonNetwork.Time);
        }
    }
}
