/*
 * Draws a throw preview while a ball is being charged. Tick derives a launch velocity from the
 * charge level and the item multiplier. Simulate steps that velocity under gravity and damping
 * with sphere casts, filling the shared points list and reporting the first surface hit.
 * EnsureVisuals lazily creates a persistent root with a dashed-arc and a landing-ring
 * LineRenderer. DrawArc trims the arc so it starts just ahead of the held ball, and PlaceLanding
 * lays the ring on the hit surface. Simulate must run before DrawArc, because DrawArc reads the
 * points it leaves behind; HideAll only disables the renderers.
 */
using System.Collections.Generic;
using UnityEngine;
using HuntMod.Core;

namespace HuntMod.Runtime;

// 抛出预览：收球蓄力时算出落点，画虚线弧 + 落点环，让玩家判断落点。
// 只画预览图形、不产生/不改动任何命中。
internal static class HuntBallTrajectory
{
    /// <summary>
    /// Simulated seconds per step; 240 steps give at most 6 s of flight. PlaceLanding also reuses
    /// it as a 0.025 m lift off the surface.
    /// </summary>
    private const float Step = 0.025f;
    private const float MaxDistance = 100f;

    private const float RingRadius = 0.36f;
    /// <summary>
    /// Ring vertex count, and also the pixel width of the dash texture.
    /// </summary>
    private const int RingSegments = 32;

    private static GameObject root;
    private static LineRenderer arc;
    private static LineRenderer landing;
    private static Material arcMaterial;
    private static Material landingMaterial;
    private static Texture2D dashTexture;
    /// <summary>
    /// Throttles the aim log to one line every 2 s of unscaled time.
    /// </summary>
    private static float nextLogAt;

    internal static void Tick(Character thrower, Item ball, HuntPropKind kind)
    {
        // Any missing reference hides the preview instead of drawing stale geometry.
        if (thrower == null || thrower.data == null || thrower.refs == null
            || thrower.refs.items == null || ball == null || ball.rig == null)
        {
            HideAll();
            return;
        }

        var launchDirection = thrower.data.lookDirection;
        if (launchDirection.sqrMagnitude < 0.0001f)
        {
            HideAll();
            return;
        }
        launchDirection.Normalize();

        // 按原生的 throwChargeLevel 在最小/最大投掷力之间插值。
        var items = thrower.refs.items;
        float charge = Mathf.Clamp01(items.throwChargeLevel);
        // With zero charge no throw force is added, so the arc reflects only the ball's current
        // velocity. Example: min 10, max 30, charge 0.5 gives 20, then ×0.5×multiplier 1 adds 10
        // m/s along the look direction.
        float chargeForce = charge > 0f
            ? Mathf.Lerp(items.minThrowForce, items.maxThrowForce, charge)
            : 0f;
        float itemMultiplier = ball.throwForceMultiplier;
        // A NaN or infinite multiplier falls back to 1 so the simulation stays finite.
        if (float.IsNaN(itemMultiplier) || float.IsInfinity(itemMultiplier)) itemMultiplier = 1f;

        var collider = ball.GetComponent<SphereCollider>();
        // World-space centre of the sphere collider; the arc is trimmed relative to this point.
        Vector3 colliderCenter = collider == null ? ball.transform.position
            : ball.transform.TransformPoint(collider.center);
        Vector3 simulationOrigin = ball.transform.position + Vector3.down * 0.2f;
        float launchRadius = Radius(ball);

        Vector3 initialVelocity = ball.rig.linearVelocity
            + launchDirection * (chargeForce * 0.5f * itemMultiplier);
        Vector3 end;
        Vector3 normal;

        // Refills the points list and returns whether a surface was hit within the step, distance
        // and drop limits.
        bool hit = Simulate(thrower, ball, simulationOrigin, initialVelocity, ball.rig.linearDamping, launchRadius, out end, out normal);

        EnsureVisuals();
        Color tint = ColorFor(kind);
        // Example: a 0.17 m radius makes the visible arc begin 0.21 m ahead of the collider centre
        // along the look direction.
        DrawArc(tint, colliderCenter, launchDirection, launchRadius + 0.04f);
        if (hit)
        {
            PlaceLanding(end, normal, tint);
            landing.enabled = true;
        }
        else
        {
            landing.enabled = false;
        }

        if (Time.unscaledTime >= nextLogAt)
        {
            nextLogAt = Time.unscaledTime + 2f;
            HuntItemLog.Info("[hunt-ball][aim] kind=" + kind + " charge=" + charge.ToString("0.00")
                + " speed=" + initialVelocity.magnitude.ToString("0.0") + " endpoint=" + end.ToString("0.0")
                + " hit=" + hit);
        }
    }

    internal static void HideAll()
    {
        if (arc != null) arc.enabled = false;
        if (landing != null) landing.enabled = false;
    }

    // front：弧从球体前方这么远处开始画，避免线头穿过手中的球。
    private static void DrawArc(Color color, Vector3 center, Vector3 forward, float front)
    {
        // Skips points that lie less than front ahead of the centre along forward; if every point
        // does, the arc is hidden.
        int start = 1;
        while (start < points.Count && Vector3.Dot(points[start] - center, forward) < front) start++;
        if (start >= points.Count)
        {
            arc.enabled = false;
            return;
        }
        float prev = Vector3.Dot(points[start - 1] - center, forward);
        float next = Vector3.Dot(points[start] - center, forward);
        // Interpolates to the exact crossing. Example: prev 0.1, next 0.3, front 0.21 gives
        // t=0.55. A flat segment falls back to points[start].
        Vector3 pivot = Vector3.Lerp(points[start - 1], points[start],
            (next - prev) > 0.0001f ? (front - prev) / (next - prev) : 1f);
        // One extra slot holds the interpolated pivot ahead of the remaining points.
        arc.positionCount = points.Count - start + 1;
        arc.SetPosition(0, pivot);
        for (int i = start; i < points.Count; i++) arc.SetPosition(i - start + 1, points[i]);
        SetColor(arc, color);
    }

    private static float Radius(Item item)
    {
        var flight = item.GetComponent<HuntBallFlight>();
        // Prefers the flight component's radius, then the sphere radius times the largest absolute
        // scale axis, then 0.17. Example: radius 0.5 with scale (0.3, 0.34, -0.2) gives 0.17.
        if (flight != null && flight.Radius > 0.001f) return flight.Radius;
        var col = item.GetComponent<SphereCollider>();
        if (col != null)
        {
            var s = item.transform.lossyScale;
            return col.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));
        }
        return 0.17f;
    }

    // 逐步模拟重力与阻尼，并用球体扫描找第一个碰撞；忽略投掷者自己和这颗球本身。
    private static bool Simulate(Character thrower, Item ball, Vector3 origin, Vector3 initial, float damping, float radius,
        out Vector3 end, out Vector3 normal)
    {
        points.Clear();
        points.Add(origin);
        end = origin + initial.normalized * 20f;
        normal = Vector3.up;

        Vector3 position = origin;
        Vector3 velocity = initial;
        int mask = (int)HelperFunctions.GetMask(HelperFunctions.LayerType.AllPhysical);
        for (int step = 0; step < 240; step++)
        {
            Vector3 before = position;
            // Velocity is updated before position. Damping divides the velocity each step: damping
            // 2 scales it by 1/1.05.
            velocity += Physics.gravity * Step;
            if (damping > 0f) velocity /= 1f + damping * Step;
            position += velocity * Step;

            float distance = Vector3.Distance(before, position);
            // Very short moves skip the cast, because their direction would be ill-defined.
            if (distance > 0.0005f)
            {
                int count = Physics.SphereCastNonAlloc(before, radius, (position - before) / distance,
                    hits, distance + 0.03f, mask, QueryTriggerInteraction.Ignore);
                float best = float.MaxValue;
                RaycastHit hit = default;
                for (int i = 0; i < count; i++)
                {
                    var collider = hits[i].collider;
                    if (collider == null) continue;
                    if (collider.GetComponentInParent<Item>() == ball) continue;

                    var hitCharacter = collider.GetComponentInParent<Character>();
                    if (hitCharacter == thrower) continue;
                    // Keeps the nearest remaining hit, since the buffer is not sorted by distance.
                    if (hits[i].distance < best) { best = hits[i].distance; hit = hits[i]; }
                }

                if (best < float.MaxValue)
                {
                    normal = hit.normal.sqrMagnitude > 0.01f ? hit.normal.normalized : Vector3.up;
                    // Lifts the end point by the radius along the normal, so it marks the ball's
                    // centre at contact.
                    end = hit.point + normal * radius;
                    points.Add(end);
                    return true;
                }
            }

            points.Add(position);
            end = position;
            // Also stops after 100 m from the origin or a drop of 60 m; reaching any limit without
            // a hit returns false and hides the ring.
            if (Vector3.Distance(origin, position) > MaxDistance || position.y < origin.y - 60f) break;
        }
        return false;
    }

    private static void EnsureVisuals()
    {
        if (root == null)
        {
            root = new GameObject("HuntMod_BallTrajectory");
            // The root survives scene loads; the renderers are recreated only if they get
            // destroyed.
            Object.DontDestroyOnLoad(root);
        }

        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null) shader = Shader.Find("Unlit/Color");

        // Materials and the dash texture are built once. If neither shader is found they stay
        // null, and the renderers are given a null material.
        if (arcMaterial == null && shader != null)
        {
            arcMaterial = new Material(shader);
            arcMaterial.name = "HuntMod_BallTrajectoryMaterial";
            arcMaterial.hideFlags = HideFlags.DontSave;

            // 虚线贴图：前 21 列不透明、其余透明，沿线平铺成虚线。
            dashTexture = new Texture2D(RingSegments, 4, TextureFormat.RGBA32, false);
            dashTexture.name = "HuntMod_BallDash";
            dashTexture.hideFlags = HideFlags.DontSave;
            dashTexture.wrapMode = TextureWrapMode.Repeat;
            dashTexture.filterMode = FilterMode.Bilinear;
            for (int x = 0; x < RingSegments; x++)
            {
                for (int y = 0; y < 4; y++)
                {
                    dashTexture.SetPixel(x, y, x < 21 ? Color.white : new Color(1f, 1f, 1f, 0f));
                }
            }
            // The second argument frees the CPU copy of the pixels after upload.
            dashTexture.Apply(false, true);
            arcMaterial.mainTexture = dashTexture;
            // An x scale of 2 doubles how often the 21-of-32 opaque pattern repeats along the
            // line.
            arcMaterial.mainTextureScale = new Vector2(2f, 1f);

            landingMaterial = new Material(shader);
            landingMaterial.name = "HuntMod_BallLandingMaterial";
            landingMaterial.hideFlags = HideFlags.DontSave;
        }

        if (arc == null)
        {
            var arcObject = new GameObject("DashedArc");
            arcObject.transform.SetParent(root.transform, false);
            arc = arcObject.AddComponent<LineRenderer>();
            Configure(arc, 0.045f, arcMaterial);
            arc.textureMode = LineTextureMode.Tile;
        }
        if (landing == null)
        {
            var ringObject = new GameObject("LandingRing");
            ringObject.transform.SetParent(root.transform, false);
            landing = ringObject.AddComponent<LineRenderer>();
            Configure(landing, 0.035f, landingMaterial);
            landing.loop = true;
            landing.positionCount = RingSegments;
        }
    }

    private static void Configure(LineRenderer line, float width, Material assigned)
    {
        line.useWorldSpace = true;
        line.alignment = LineAlignment.View;
        line.widthMultiplier = width;
        line.numCapVertices = 4;
        line.numCornerVertices = 2;
        line.sharedMaterial = assigned;
        line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        line.receiveShadows = false;
        // Renderers start disabled; SetColor enables them once they have positions.
        line.enabled = false;
    }

    // 落点环贴着命中面，沿法线略微抬起。
    private static void PlaceLanding(Vector3 position, Vector3 normal, Color color)
    {
        // Rotates the flat XZ circle so its up axis matches the surface normal. Example: i=8 gives
        // an angle of π/2, which puts the point 0.36 m along local Z.
        Quaternion rotation = Quaternion.FromToRotation(Vector3.up, normal);
        Vector3 center = position + normal * Step;
        for (int i = 0; i < RingSegments; i++)
        {
            float angle = (float)(2.0 * System.Math.PI * i / RingSegments);
            landing.SetPosition(i, center + rotation * new Vector3(Mathf.Cos(angle) * RingRadius, 0f, Mathf.Sin(angle) * RingRadius));
        }
        SetColor(landing, color);
    }

    private static void SetColor(LineRenderer line, Color color)
    {
        // Alpha fades from 0.9 to 0.2 along the line. Enabling the renderer here is what makes
        // DrawArc and the ring visible.
        line.startColor = new Color(color.r, color.g, color.b, 0.9f);
        line.endColor = new Color(color.r, color.g, color.b, 0.2f);
        line.enabled = true;
    }

    private static Color ColorFor(HuntPropKind kind)
    {
        // Purple for the poison ball, amber for the soil ball, light blue for every other kind.
        if (kind == HuntPropKind.PoisonBall) return new Color(0.77f, 0.3f, 0.86f);
        if (kind == HuntPropKind.SoilBall) return new Color(0.9f, 0.7f, 0.28f);
        return new Color(0.38f, 0.78f, 0.98f);
    }

    /// <summary>
    /// Simulate adds at most 241 entries (the origin plus one per step), so a capacity of 256 never
    /// needs to grow.
    /// </summary>
    private static readonly List<Vector3> points = new List<Vector3>(256);
    // SphereCastNonAlloc 的结果缓冲。
    private static readonly RaycastHit[] hits = new RaycastHit[64];
}
