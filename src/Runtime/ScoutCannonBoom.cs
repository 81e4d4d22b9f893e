/*
 * Resolves a cannon shell's impact at one point. It plays an explosion visual and a sound there,
 * and pushes and topples the local character if it stands inside the blast radius; it deals no
 * damage. The visual clones a spore-explosion object found among loaded AOE components and strips
 * its gameplay parts, or falls back to a brief point light. Knockback calls Character.AddForce and
 * Character.Fall through reflection, caching both in static fields. If AddForce cannot be called,
 * it applies raw rigidbody impulses instead. All state is static and kept for the life of the
 * process.
 */
using System;
using System.Reflection;
using HuntMod.Core;
using Photon.Pun;
using UnityEngine;

namespace HuntMod.Runtime
{
    // 炮弹命中后的结算。
    //
    // 爆炸视觉：克隆场景里已有的孢子爆炸预制体，克隆中剔除其结算组件（AOE）与碰撞体，
    // 优先克隆 SporeExploExplo，取不到才回退通用 SporeExplo；都取不到则用纯本地光兜底。
    //
    // 击退：反射调用 Character.AddForce(Vector3 force, float mult, float time)，力度按爆心距离线性衰减；
    // 取不到原生入口时给角色刚体施加冲量兜底，随后调用 Character.Fall 让角色摔倒。
    internal static class ScoutCannonBoom
    {
        private static MethodInfo _addForce;   // Character.AddForce(Vector3, float, float)
        private static MethodInfo _fall;       // Character.Fall(float, float)
        /// <summary>
        /// Set after the first missing-template warning, so that warning is logged once per process
        /// rather than on every impact.
        /// </summary>
        private static bool _warnedTemplate;
        /// <summary>
        /// Inactive, persistent parent for new clones; because it is inactive, a clone's components
        /// do not wake up before its AOE and colliders are stripped.
        /// </summary>
        private static GameObject visualShelf;

        /// <summary>
        /// The steps run in order inside one try, so an exception in audio or knockback skips the
        /// later steps and the summary log and leaves only a warning; the visual step catches its
        /// own errors.
        /// </summary>
        internal static void Detonate(Vector3 position)
        {
            try
            {
                PlayExplosionVisual(position);
                CannonAudio.PlayAt(position);
                bool affected = ApplyLocalKnockback(position);
                HuntItemLog.Info("[hunt-item][boom] 爆炸 @ " + position.ToString("0.00") + " 半径 " + CannonTuning.BlastRadius.ToString("0.#") + " 击退 " + CannonTuning.BlastKnockback.ToString("0.#") + " 伤害 0 本机在圈内=" + affected);
            }
            catch (Exception e)
            {
                HuntItemLog.Warn("[hunt-item][boom] 结算失败: " + e.Message);
            }
        }

        private static void PlayExplosionVisual(Vector3 position)
        {
            try
            {
                // FindObjectsOfTypeAll also returns inactive objects, so a template can be found
                // even when no explosion is currently playing.
                UnityEngine.Object[] all = Resources.FindObjectsOfTypeAll(typeof(AOE));
                Component template = null;
                if (all != null)
                {
                    // 先找 "SporeExploExplo"，找不到再回退通用 "SporeExplo"。
                    for (int i = 0; i < all.Length; i++)
                    {
                        Component c = all[i] as Component;
                        // This is a case-insensitive substring match, and the first hit in array
                        // order wins, so with several candidates the choice follows the order
                        // Unity returns them in.
                        if (c != null && c.name.IndexOf("SporeExploExplo", StringComparison.OrdinalIgnoreCase) >= 0) { template = c; break; }
                    }
                    if (template == null)
                    {
                        for (int i = 0; i < all.Length; i++)
                        {
                            Component c = all[i] as Component;
                            // "SporeExploExplo" also contains "SporeExplo", so this pass would
                            // match it as well; running the longer name first is what gives it
                            // priority.
                            if (c != null && c.name.IndexOf("SporeExplo", StringComparison.OrdinalIgnoreCase) >= 0) { template = c; break; }
                        }
                    }
                }
                if (template == null)
                {
                    if (!_warnedTemplate)
                    {
                        _warnedTemplate = true;
                        HuntItemLog.Warn("[hunt-item][boom] 场景里找不到孢子爆炸预制体（SporeExplo*），改用本地兜底闪光；音效与击退不受影响");
                    }
                    LocalBurst(position);
                    return;
                }
                if (visualShelf == null)
                {
                    visualShelf = new GameObject("HuntMod_CannonVisualShelf");
                    visualShelf.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(visualShelf);
                }
                GameObject burst = UnityEngine.Object.Instantiate(template.gameObject, visualShelf.transform);
                // DestroyImmediate removes the AOE before activation; a deferred Destroy would
                // still leave it attached when the clone is switched on below.
                foreach (AOE aoe in burst.GetComponentsInChildren<AOE>(true)) UnityEngine.Object.DestroyImmediate(aoe); // 只剔除结算组件
                foreach (Collider collider in burst.GetComponentsInChildren<Collider>(true)) collider.enabled = false; // 剔除碰撞体，只保留粒子表现
                burst.transform.position = position;
                burst.transform.rotation = Quaternion.identity;
                // Detaching with worldPositionStays keeps the position set just above and moves
                // the clone out from under the inactive shelf, so activating it makes it render.
                burst.transform.SetParent(null, true);
                if (burst == null) return;
                burst.SetActive(true);
                Transform[] children = burst.GetComponentsInChildren<Transform>(true);
                // Children that were inactive in the template are switched on too, so every part
                // of the effect plays.
                for (int i = 0; i < children.Length; i++)
                {
                    if (children[i] != null && !children[i].gameObject.activeSelf) children[i].gameObject.SetActive(true);
                }
                // The clone is removed after a fixed four seconds, whatever the effect's own
                // duration.
                UnityEngine.Object.Destroy(burst, 4f);
            }
            catch (Exception e)
            {
                HuntItemLog.Warn("[hunt-item][boom] 爆炸特效失败: " + e.Message);
            }
        }

        /// <summary>
        /// Fallback flash: a green point light 0.3 above the impact, removed after a quarter
        /// second; any error is ignored.
        /// </summary>
        private static void LocalBurst(Vector3 position)
        {
            try
            {
                var go = new GameObject("HuntMod_CannonBoomLight");
                go.transform.position = position + Vector3.up * 0.3f;
                var light = go.AddComponent<Light>();
                light.type = LightType.Point;
                light.color = new Color(0.6f, 1f, 0.6f);
                light.range = 10f;
                light.intensity = 6f;
                UnityEngine.Object.Destroy(go, 0.25f);
            }
            catch { }
        }

        /// <summary>
        /// Returns true only when the local character passed every eligibility check and was within
        /// the radius; that value becomes the in-range flag in Detonate's log.
        /// </summary>
        private static bool ApplyLocalKnockback(Vector3 position)
        {
            Character character = Character.localCharacter;
            // Skips a missing, remote, dead or warping character, one without a PhotonView, and
            // any time the hunt runtime is not running.
            if (character == null || !character.IsLocal || character.data == null || character.data.dead || character.warping || character.photonView == null || !HuntPropRuntime.Running) return false;
            HuntMod.Core.HuntPlayer player = HuntPropRuntime.State.Find(character.photonView.OwnerActorNr);
            NativeFlowAdapter flow = NativeFlowAdapter.Active;
            // The player is looked up by the PhotonView owner's actor number and must be
            // connected, not waiting to revive, on a team, loaded in the active flow, and not
            // damage-protected.
            if (player == null || !player.Connected || player.PendingRevive || player.Team == HuntMod.Core.HuntTeam.None || flow == null || !flow.IsLoaded(player.Actor) || flow.Status.DamageProtected(character)) return false;

            Vector3 delta = character.Center - position;
            float distance = delta.magnitude;
            float radius = CannonTuning.BlastRadius;
            if (distance > radius) return false;
            // Linear falloff: with a radius of 8 and a distance of 2, factor = 1 − 2/8 = 0.75; at
            // the edge it reaches 0.
            float factor = 1f - distance / radius;
            if (factor < 0f) factor = 0f;

            // Within 0.1 m of the blast centre the outward direction is unreliable, so the push
            // goes straight up (up + 0.6·up normalizes back to up).
            Vector3 outward = distance > 0.1f ? delta.normalized : Vector3.up;
            // The upward bias lifts the push; a horizontal outward (1,0,0) becomes (1,0.6,0),
            // about (0.86,0.51,0) after normalizing, roughly 31° above the ground.
            Vector3 direction = outward + Vector3.up * 0.6f;
            Vector3 force = direction.normalized * (CannonTuning.BlastKnockback * factor);
            bool nativeAccepted = TryNativeAddForce(character, force);
            if (!nativeAccepted)
            {
                Rigidbody[] bodies = character.GetComponentsInChildren<Rigidbody>(true);
                for (int i = 0; i < bodies.Length; i++)
                {
                    if (bodies[i] == null || bodies[i].isKinematic) continue;
                    // Scaling by mass under Impulse gives each non-kinematic body the same
                    // velocity change, so all parts move together whatever their weights.
                    bodies[i].AddForce(force * bodies[i].mass, ForceMode.Impulse);
                }
            }
            // Fall is attempted whichever push path ran, and its result is ignored.
            TryNativeFall(character, CannonTuning.FallSeconds);
            HuntItemLog.Info("[hunt-item][boom] 本机击退：距离 " + distance.ToString("0.00") + " 米，系数 " + factor.ToString("0.00") + "，力度 " + (CannonTuning.BlastKnockback * factor).ToString("0.0") + (nativeAccepted ? "（原生 Character.AddForce）" : "（刚体兜底）") + " + 摔倒 " + CannonTuning.FallSeconds.ToString("0.##") + " 秒");
            return true;
        }

        /// <summary>
        /// Finds AddForce(Vector3, float, float) once and caches it; while it stays unfound, the
        /// lookup repeats on each call. Returns false when it is missing or Invoke throws, so the
        /// caller uses rigidbody impulses.
        /// </summary>
        private static bool TryNativeAddForce(Character character, Vector3 force)
        {
            try
            {
                if (_addForce == null) _addForce = typeof(Character).GetMethod("AddForce", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(Vector3), typeof(float), typeof(float) }, null);
                if (_addForce == null) return false;
                _addForce.Invoke(character, new object[] { force, 0.7f, 1.3f });
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Same lookup-and-cache pattern for Fall(float, float), passing the fall duration and 0;
        /// any failure returns false.
        /// </summary>
        private static bool TryNativeFall(Character character, float seconds)
        {
            try
            {
                if (_fall == null) _fall = typeof(Character).GetMethod("Fall", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new Type[] { typeof(float), typeof(float) }, null);
                if (_fall == null) return false;
                _fall.Invoke(character, new object[] { seconds, 0f });
                return true;
            }
            catch { return false; }
        }
    }
}
