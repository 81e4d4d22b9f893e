/*
 * Draws a live aiming preview for the scout cannon: a dashed arc of the shell's flight and a flat
 * disc where it lands. Each Tick reads the muzzle pose from the Cannon transform inside the build
 * preview, steps a gravity arc and raycasts each step into the Points list, then turns Points into
 * dashes and places the landing marker. Dash cylinders, the marker and their materials are created
 * lazily under one persistent root object and reused between frames. HideAll deactivates them
 * without destroying anything. A single timestamp throttles both the periodic aim log and the
 * error warning.
 */
using System;
using System.Collections.Generic;
using HuntMod.Core;
using UnityEngine;

namespace HuntMod.Runtime
{
    // 侦察员炮弹落点预览。
    //
    // 记录抛物线模拟的轨迹顶点，画法 = 虚线（画段→留缺口→画段）。
    // 炮口 = 预览里 Cannon 节点的位置沿其 forward 前移 MuzzleForwardOffset；向量 = Cannon.forward，
    // 每帧从预览读。落点 = 抛物线模拟到表面，命中标记（淡绿盘）贴表面。
    internal static class ScoutCannonTrajectory
    {
        /// <summary>
        /// Distance ahead of the Cannon pivot, along its forward axis, where the simulated shell
        /// starts.
        /// </summary>
        private const float MuzzleForwardOffset = 1.3f;
        private static GameObject _root;
        private static GameObject _marker;
        private static Material _dashMaterial;
        private static Material _markerMaterial;
        private static bool _warnedShader;
        private static bool _warnedPivot;
        /// <summary>
        /// Shared by the info log and the error warning, so after a failure the next aim log waits
        /// the longer five-second interval.
        /// </summary>
        private static float _nextLogAt;
        /// <summary>
        /// True after a Tick that drew an arc, false after HideAll, including when Tick hides
        /// things because no pose was found or an error occurred.
        /// </summary>
        private static bool _visible;

        internal static bool Visible
        {
            get { return _visible; }
        }

        internal static void Tick(Constructable constructable, Action_ConstructableScoutCannonScroll scroll)
        {
            try
            {
                Vector3 start;
                Vector3 direction;
                string source;
                if (!TryPose(constructable, out start, out direction, out source))
                {
                    HideAll();
                    return;
                }
                Vector3 land;
                Vector3 normal;
                bool hit = Simulate(start, direction, out land, out normal);
                // DrawDashed reads the Points that Simulate just filled, so it must run after
                // Simulate.
                DrawDashed();
                PlaceMarker(land, normal);
                _visible = true;
                // Logs at most every two seconds of unscaled time, so pausing or slowing the game
                // does not stop it.
                if (Time.unscaledTime >= _nextLogAt)
                {
                    _nextLogAt = Time.unscaledTime + 2f;
                    float offset = constructable != null ? constructable.angleOffset : 0f;
                    float max = scroll != null ? scroll.maxAngle : 0f;
                    float amount = scroll != null ? scroll.angleAmount : 0f;
                    HuntItemLog.Info("[hunt-item][aim] angleOffset=" + offset.ToString("0.0") + " maxAngle=" + max.ToString("0.0") + " angleAmount=" + amount.ToString("0.0") + " 炮口=" + start.ToString("0.00") + " 朝向=" + direction.ToString("0.00") + " 终点=" + land.ToString("0.0") + " 命中=" + hit + " 顶点=" + Points.Count + " 来源=" + source);
                }
            }
            catch (Exception e)
            {
                HideAll();
                if (Time.unscaledTime >= _nextLogAt)
                {
                    _nextLogAt = Time.unscaledTime + 5f;
                    HuntItemLog.Warn("[hunt-item][aim] 轨迹计算失败: " + e.Message);
                }
            }
        }

        /// <summary>
        /// Objects are only deactivated so the next Tick can reuse them; each call is wrapped so
        /// that an object already destroyed does not break the loop.
        /// </summary>
        internal static void HideAll()
        {
            _visible = false;
            for (int i = 0; i < Dashes.Count; i++)
            {
                try { if (Dashes[i] != null && Dashes[i].activeSelf) Dashes[i].SetActive(false); } catch { }
            }
            try { if (_marker != null && _marker.activeSelf) _marker.SetActive(false); } catch { }
        }

        // 炮口 = 预览里 Cannon 节点的位置沿 forward 前移 MuzzleForwardOffset，
        // 朝向 = 该节点的 +Z。仅找得到已知层级才画轨迹、漏画好过画错乱。
        internal static bool TryPose(Constructable constructable, out Vector3 muzzle, out Vector3 direction, out string source)
        {
            // Out values are set before any early return; callers treat false as "draw nothing".
            muzzle = Vector3.zero;
            direction = Vector3.forward;
            source = "";
            if (constructable == null)
                return false;
            ConstructablePreview preview = constructable.currentPreview;
            if (preview == null)
                return false;
            Transform pivot = FindPreviewPivot(preview.transform, out source);
            if (pivot == null)
            {
                if (!_warnedPivot)
                {
                    _warnedPivot = true;
                    HuntItemLog.Warn("[hunt-item][aim] 预览对象里找不到 Cannon 节点，本机不画轨迹（原生预览层级可能已变）");
                }
                return false;
            }
            direction = pivot.forward;
            // Guards against a degenerate forward vector before normalizing, because the direction
            // scales both the muzzle offset and the launch velocity.
            if (direction.sqrMagnitude < 0.0001f)
                return false;
            direction.Normalize();
            // For example, a pivot at (0,1,0) facing +Z gives a muzzle at (0,1,1.3).
            muzzle = pivot.position + direction * MuzzleForwardOffset;
            return true;
        }

        // 依次在活动克隆的第一个孩子、其下、活动克隆下、预览下查找 Cannon 节点；都找不到返回 null。
        static Transform FindPreviewPivot(Transform preview, out string source)
        {
            source = "";
            if (preview == null)
                return null;
            // The first child of the preview is taken as the clone being shown.
            Transform activeClone = null;
            try { if (preview.childCount > 0) activeClone = preview.GetChild(0); } catch { }
            // 第一个孩子没激活时优先采信激活的第二个孩子。
            try
            {
                // If the first child is inactive and a second child exists and is active, the
                // second child is used instead.
                if (activeClone != null && !activeClone.gameObject.activeSelf && preview.childCount > 1)
                {
                    Transform active = preview.GetChild(1);
                    if (active != null && active.gameObject.activeSelf) activeClone = active;
                }
            }
            catch { }
            if (activeClone != null)
            {
                try
                {
                    if (activeClone.childCount > 0)
                    {
                        Transform first = activeClone.GetChild(0);
                        if (first != null && first.name == "Cannon")
                        {
                            // The source text records which lookup path matched; it appears only
                            // in the aim log.
                            source = (activeClone.gameObject.activeSelf ? "preview-" : "preview-hidden-") + activeClone.name + "/Cannon";
                            return first;
                        }
                        if (first != null)
                        {
                            // One level deeper: the first child's own direct child named Cannon.
                            Transform nestedNode = first.Find("Cannon");
                            if (nestedNode != null) { source = "preview-nested/Cannon"; return nestedNode; }
                        }
                    }
                }
                catch { }
                Transform group = null;
                // Transform.Find with a plain name searches only direct children, so each of these
                // lookups checks a single level.
                try { group = activeClone.Find("Cannon"); } catch { }
                if (group != null) { source = "preview-group/Cannon"; return group; }
            }
            try
            {
                Transform direct = preview.Find("Cannon");
                if (direct != null) { source = "preview/Cannon"; return direct; }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Returns true with the hit point and normal when the arc meets a non-character surface;
        /// otherwise returns false with land at the last simulated point.
        /// </summary>
        internal static bool Simulate(Vector3 start, Vector3 direction, out Vector3 land, out Vector3 normal)
        {
            // Points is cleared here and consumed by DrawDashed, holding the muzzle plus one
            // vertex per step.
            Points.Clear();
            Points.Add(start);
            land = start + direction * 20f;
            normal = Vector3.up;
            const float dt = CannonTuning.SimStep;
            const int steps = CannonTuning.SimMaxSteps;
            const float maxDistance = CannonTuning.SimMaxRange;
            float g = Mathf.Abs(Physics.gravity.y);
            // If gravity is near zero, 9.81 is used so the preview still curves.
            if (g < 1f) g = 9.81f;
            Vector3 velocity = direction * CannonTuning.MuzzleSpeed;
            Vector3 pos = start;
            for (int i = 0; i < steps; i++)
            {
                Vector3 prev = pos;
                // Velocity is updated before position, so even the first step already drops: each
                // step removes g·dt from the vertical speed and then moves by the new velocity.
                velocity += Vector3.down * (g * dt);
                pos += velocity * dt;
                Points.Add(pos);
                float d = Vector3.Distance(prev, pos);
                if (d > 0.0005f)
                {
                    RaycastHit hit;
                    // The ray follows the step segment, extended by 0.05 so a surface exactly at
                    // the segment end is not missed; all layers are tested and triggers are
                    // skipped.
                    if (Physics.Raycast(prev, (pos - prev) / d, out hit, d + 0.05f, ~0, QueryTriggerInteraction.Ignore))
                    {
                        bool character = false;
                        // Hits on any collider under a Character are passed over, so the arc goes
                        // through players and finds the ground or wall behind them.
                        try { if (hit.collider != null) character = hit.collider.GetComponentInParent<Character>() != null; } catch { }
                        if (!character)
                        {
                            land = hit.point;
                            normal = hit.normal.sqrMagnitude > 0.01f ? hit.normal.normalized : Vector3.up;
                            return true;
                        }
                    }
                }
                // Stops once the straight-line distance from the muzzle exceeds the maximum range,
                // even if steps remain.
                if (Vector3.Distance(start, pos) > maxDistance) break;
            }
            land = pos;
            return false;
        }

        private static void DrawDashed()
        {
            int used = 0;
            const float dash = CannonTuning.DashLength;
            const float gap = CannonTuning.DashGap;
            bool drawing = true;
            // Phase carries across vertices, so the dash pattern runs on along the curve instead
            // of restarting at each step; one dash can span a bend as several pieces.
            float phase = 0f;
            for (int i = 1; i < Points.Count; i++)
            {
                Vector3 a = Points[i - 1];
                Vector3 b = Points[i];
                float d = Vector3.Distance(a, b);
                if (d < 0.0005f) continue;
                Vector3 dir = (b - a) / d;
                float walked = 0f;
                int guard = 0;
                // The guard caps the loop at 500 iterations per segment.
                while (walked < d && guard++ < 500)
                {
                    if (drawing)
                    {
                        // For example, with a dash of 0.5, a gap of 0.3 and a segment of 1.0: draw
                        // 0.5, skip 0.3, then draw 0.2, with phase 0.2 carried into the next
                        // segment.
                        float seg = Mathf.Min(dash - phase, d - walked);
                        AddDash(used++, a + dir * walked, a + dir * (walked + seg));
                        walked += seg;
                        phase += seg;
                        // The small tolerance lets float leftovers end the current dash or gap.
                        if (phase >= dash - 0.0005f) { drawing = false; phase = 0f; }
                    }
                    else
                    {
                        float seg = Mathf.Min(gap - phase, d - walked);
                        walked += seg;
                        phase += seg;
                        if (phase >= gap - 0.0005f) { drawing = true; phase = 0f; }
                    }
                }
            }
            // Any pooled dashes beyond those used this frame are hidden.
            for (int i = used; i < Dashes.Count; i++)
            {
                try { if (Dashes[i] != null && Dashes[i].activeSelf) Dashes[i].SetActive(false); } catch { }
            }
        }

        private static void AddDash(int index, Vector3 from, Vector3 to)
        {
            GameObject dash = DashAt(index);
            Vector3 diff = to - from;
            float length = diff.magnitude;
            // Pieces shorter than 0.002 are hidden rather than drawn.
            if (length < 0.002f)
            {
                try { dash.SetActive(false); } catch { }
                return;
            }
            dash.SetActive(true);
            dash.transform.position = (from + to) * 0.5f;
            dash.transform.rotation = Quaternion.FromToRotation(Vector3.up, diff / length);
            // Unity's cylinder primitive is two units tall along Y, so a Y scale of half the
            // length spans from to to exactly.
            dash.transform.localScale = new Vector3(CannonTuning.DashThickness, length * 0.5f, CannonTuning.DashThickness);
        }

        private static GameObject DashAt(int index)
        {
            while (Dashes.Count <= index) Dashes.Add(NewDash());
            // A slot whose object has been destroyed compares equal to null in Unity and is
            // rebuilt in place.
            if (Dashes[index] == null) Dashes[index] = NewDash();
            return Dashes[index];
        }

        private static GameObject NewDash()
        {
            EnsureRoot();
            GameObject dash = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            dash.name = "HuntMod_CannonDash";
            // The collider must go because Simulate raycasts every layer; otherwise the arc would
            // hit its own dashes.
            try { UnityEngine.Object.Destroy(dash.GetComponent<Collider>()); } catch { }
            dash.transform.SetParent(_root.transform, true);
            // All dashes share one material, created on first use; if it is null the primitive
            // keeps its default material.
            if (_dashMaterial == null) _dashMaterial = MakeMaterial(CannonTuning.DashAlpha);
            if (_dashMaterial != null)
            {
                Renderer r = dash.GetComponent<Renderer>();
                if (r != null) r.sharedMaterial = _dashMaterial;
            }
            dash.SetActive(false);
            return dash;
        }

        private static void PlaceMarker(Vector3 position, Vector3 normal)
        {
            if (_marker == null)
            {
                EnsureRoot();
                _marker = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
                _marker.name = "HuntMod_CannonMarker";
                try { UnityEngine.Object.Destroy(_marker.GetComponent<Collider>()); } catch { }
                _marker.transform.SetParent(_root.transform, true);
                if (_markerMaterial == null) _markerMaterial = MakeMaterial(CannonTuning.MarkerAlpha);
                if (_markerMaterial != null)
                {
                    Renderer r = _marker.GetComponent<Renderer>();
                    if (r != null) r.sharedMaterial = _markerMaterial;
                }
            }
            _marker.SetActive(true);
            // Lifted 0.03 along the normal so the disc does not flicker against the surface it
            // lies on.
            _marker.transform.position = position + normal * 0.03f;
            _marker.transform.rotation = Quaternion.FromToRotation(Vector3.up, normal);
            // This scale makes a disc 6 wide and 0.02 thick, tilted to match the surface.
            _marker.transform.localScale = new Vector3(6f, 0.01f, 6f);
        }

        private static void EnsureRoot()
        {
            if (_root != null) return;
            // An existing root with this name is reused; GameObject.Find only finds active
            // objects.
            _root = GameObject.Find("HuntMod_CannonRuntime");
            if (_root == null)
            {
                _root = new GameObject("HuntMod_CannonRuntime");
                try { UnityEngine.Object.DontDestroyOnLoad(_root); } catch { }
            }
        }

        /// <summary>
        /// Tries several common shader names in order and uses the first one found; returns null
        /// and warns once if none are found.
        /// </summary>
        private static Material MakeMaterial(float alpha)
        {
            Material m = null;
            Shader s;
            try
            {
                s = Shader.Find("Sprites/Default");
                if (s == null) s = Shader.Find("Unlit/Transparent");
                if (s == null) s = Shader.Find("UI/Default");
                if (s == null) s = Shader.Find("Universal Render Pipeline/Unlit");
                if (s == null) s = Shader.Find("Legacy Shaders/Transparent/Diffuse");
                if (s != null) m = new Material(s);
            }
            catch { }
            if (m == null)
            {
                if (!_warnedShader)
                {
                    _warnedShader = true;
                    HuntItemLog.Warn("[hunt-item][aim] 找不到透明 Shader，轨迹将用不透明材质绘制");
                }
                return null;
            }
            Color line = CannonTuning.LineColor;
            Color c = new Color(line.r, line.g, line.b, alpha);
            // Both _Color and _BaseColor are set when present, so the tint and alpha apply with
            // built-in and URP-style shaders.
            try { if (m.HasProperty("_Color")) m.color = c; } catch { }
            try { if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c); } catch { }
            return m;
        }

        /// <summary>
        /// Pool of dash objects indexed by draw order; it grows as needed and is never shrunk.
        /// </summary>
        private static readonly List<GameObject> Dashes = new List<GameObject>();
        /// <summary>
        /// Capacity is preset to the step count; the list can hold one more entry than that, the
        /// muzzle point.
        /// </summary>
        private static readonly List<Vector3> Points = new List<Vector3>(CannonTuning.SimMaxSteps);
    }
}
