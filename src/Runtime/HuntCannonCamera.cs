/*
 * Replaces the game's character camera with a chase view while the local player holds the cannon.
 * A Harmony prefix on MainCameraMovement.CharacterCam calls Apply every time. Apply places the
 * camera behind and above the character, pulls it in front of Terrain or Map hits, and smooths its
 * motion. It copies the native field of view through reflection and returns true, so the original
 * method is skipped. Otherwise it clears its state and the native camera runs.
 */
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using HuntMod.Core;

namespace HuntMod.Runtime;

// 大炮镜头：手持大炮时把相机放到角色背后 3m、上方 1.5m。
// 先从角色中心向目标机位做 0.06m 的 SphereCast，撞到地形时把相机收回到撞点前 0.03m。
internal static class HuntCannonCamera
{
    private const float Distance = 3f;
    private const float Height = 1.5f;
    private const float ClipRadius = 0.06f;
    private const float ClipBuffer = 0.03f;
    /// <summary>
    /// If this lookup fails, Apply always returns false and the native camera stays in control.
    /// </summary>
    private static readonly MethodInfo NativeFov = typeof(MainCameraMovement)
        .GetMethod("GetFov", BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);

    private static Character owner;
    private static MainCameraMovement controller;
    private static Vector3 position;
    private static double lastFrameAt;

    internal static bool Apply(MainCameraMovement movement)
    {
        Character c = Character.localCharacter;
        if (!HuntPropRuntime.Running || movement == null || NativeFov == null || c == null
            || !c.IsLocal || c.data == null || c.data.dead || c.data.fullyPassedOut || c.warping
            || !HuntSpecialDefinitions.Is(c.data.currentItem, HuntSpecialKind.Cannon))
        {
            // Clearing owner forces the next activation to snap into place instead of lerping from
            // an old position.
            owner = null; controller = null; return false;
        }

        Camera camera = Camera.main;
        if (camera == null)
        {
            owner = null;
            controller = null;
            return false;
        }

        // lookDirection 这里只读不写。
        Vector3 target = c.Center;
        Vector3 facing = c.data.lookDirection;
        if (facing.sqrMagnitude < 0.0001f) facing = c.transform.forward;
        facing.Normalize();

        // Example: with facing (0,0,1), desired is the centre plus (0, 1.5, -3).
        Vector3 desired = target + Vector3.up * Height - facing * Distance;
        Vector3 clip = desired - target;
        float clipLength = clip.magnitude;
        RaycastHit hit = default;
        int terrainMapMask = UnityEngine.LayerMask.GetMask("Terrain", "Map");
        bool blocked = clipLength > 0.001f && UnityEngine.Physics.SphereCast(target, ClipRadius, clip / clipLength,
            out hit, clipLength, terrainMapMask, QueryTriggerInteraction.Ignore);
        // Example: a hit at 1.0 m places the camera 0.97 m along the ray.
        if (blocked) desired = target + clip / clipLength * Mathf.Max(0f, hit.distance - ClipBuffer);

        // 被遮挡/角色改变/长暂停时直接落位，避免隔帧把相机拉过墙。
        double time = Time.unscaledTime;
        // A reset also occurs after more than 0.25 s without an applied frame.
        bool reset = owner != c || controller != movement || time - lastFrameAt > 0.25;
        position = reset || blocked ? desired : Vector3.Lerp(position, desired,
            1f - Mathf.Exp(-5f * Time.deltaTime));
        owner = c;
        controller = movement;
        lastFrameAt = time;

        // 保留原生 FOV。
        camera.fieldOfView = (float)NativeFov.Invoke(movement, null);
        movement.transform.position = position;
        movement.transform.rotation = Quaternion.LookRotation(facing, Vector3.up);
        return true;
    }
}

// 大炮镜头接管时跳过原生 CharacterCam 的机位计算。
[HarmonyPatch(typeof(MainCameraMovement), "CharacterCam")]
internal static class HuntCannonCameraPatch
{
    private static bool Prefix(MainCameraMovement __instance)
    {
        // Returning false from a Harmony prefix skips the original CharacterCam.
        return !HuntCannonCamera.Apply(__instance);
    }
}
