// Stand-in for UnityEngine's player loop, clock, coroutines and legacy input (Time, Input, KeyCode, Coroutine,
// YieldInstruction, WaitForSeconds, WaitForSecondsRealtime, CustomYieldInstruction), plus StandInFrames: the
// stand-in-only driver a test calls to run frames, press keys and start fresh. Plain, in-process; not Unity.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float realtimeSinceStartup { get; internal set; }
        public static double realtimeSinceStartupAsDouble => realtimeSinceStartup;
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        LeftShift = 304, RightShift = 303, LeftControl = 306, RightControl = 305, LeftAlt = 308, RightAlt = 307,
        Mouse0 = 323, Mouse1, Mouse2
    }

    /// <summary>Legacy input fed by StandInFrames.Press/Hold/Release.</summary>
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), down = new HashSet<KeyCode>(), up = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> queuedDown = new HashSet<KeyCode>(), queuedUp = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => down.Contains(key);
        public static bool GetKey(KeyCode key) => held.Contains(key) || down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => up.Contains(key);
        public static bool anyKeyDown => down.Count > 0;
        public static Vector3 mousePosition { get; set; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForFixedUpdate : YieldInstruction { }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public class WaitForSecondsRealtime : CustomYieldInstruction
    {
        public float waitTime { get; set; }
        float? until;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting { get { until ??= Time.realtimeSinceStartup + waitTime; if (Time.realtimeSinceStartup < until) return true; until = null; return false; } }
        public override void Reset() { until = null; }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    /// <summary>A running routine: a stack of nested enumerators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator root;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        object waitFor; int waitFrame; float waitUntil; bool waiting;
        internal bool done;
        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; root = routine; stack.Push(routine); }
        internal void Stop() { done = true; owner.routines.Remove(this); }

        /// <summary>Every yield waits at least for the next frame; then for its own condition.</summary>
        bool Waiting()
        {
            if (!waiting) return false;
            if (Time.frameCount <= waitFrame) return true;
            switch (waitFor)
            {
                case WaitForSeconds _: return Time.time < waitUntil;
                case Coroutine c: return !c.done;
                case CustomYieldInstruction y: return y.keepWaiting;
                default: return false;
            }
        }
        internal void Advance()
        {
            if (done || Waiting()) return;
            waiting = false; waitFor = null;
            while (!done)
            {
                IEnumerator top = stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { StandInFrames.Fail(e); Stop(); return; }
                if (done) return;
                if (!moved) { stack.Pop(); if (stack.Count == 0) { Stop(); return; } continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { stack.Push(nested); continue; }
                waiting = true; waitFor = y; waitFrame = Time.frameCount;
                if (y is WaitForSeconds w) waitUntil = Time.time + w.seconds;
                if (y is CustomYieldInstruction c) _ = c.keepWaiting;   // starts a realtime wait's clock now
                return;
            }
        }
    }

    /// <summary>
    /// Stand-in only: the frame driver. Step runs one frame: the clock moves on, then Start (once, before a
    /// behaviour's first Update), FixedUpdate (as many fixed steps as the frame covers), Update, coroutines,
    /// LateUpdate, and delayed Destroy calls, on active and enabled behaviours in the order they were added.
    /// </summary>
    public static class StandInFrames
    {
        public const float DefaultDeltaTime = 1f / 60f;
        /// <summary>Exceptions thrown by messages, coroutines, RPC targets and event handlers, in order.</summary>
        public static readonly List<Exception> Errors = new List<Exception>();
        /// <summary>Every Debug.Log line, as "[Level] text".</summary>
        public static readonly List<string> LogLines = new List<string>();
        /// <summary>Write log lines to standard output too (default true).</summary>
        public static bool Echo = true;
        /// <summary>Raised at the end of Reset, after the stand-in's own state is cleared.</summary>
        public static event Action Resetting;
        static float fixedAccumulator;
        /// <summary>Real (unscaled) seconds since start as a double: PhotonNetwork.Time reads it.</summary>
        internal static double clock;
        static double unscaledClock, scaledClock;

        public static void Step() => Step(DefaultDeltaTime);
        public static void Step(float deltaTime)
        {
            if (deltaTime < 0) throw new ArgumentOutOfRangeException(nameof(deltaTime));
            Time.frameCount++;
            Time.unscaledDeltaTime = deltaTime; Time.deltaTime = deltaTime * Time.timeScale;
            clock += deltaTime; unscaledClock += deltaTime; scaledClock += (double)deltaTime * Time.timeScale;
            Time.unscaledTime = (float)unscaledClock; Time.realtimeSinceStartup = (float)clock; Time.time = (float)scaledClock;
            Input.down.Clear(); Input.up.Clear();
            foreach (KeyCode k in Input.queuedDown) Input.down.Add(k);
            foreach (KeyCode k in Input.queuedUp) Input.up.Add(k);
            Input.queuedDown.Clear(); Input.queuedUp.Clear();

            foreach (MonoBehaviour mb in Live()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; StandInObjects.Send(mb, "Start"); }
            fixedAccumulator += Time.deltaTime;
            float frameDelta = Time.deltaTime;
            while (Time.fixedDeltaTime > 0 && fixedAccumulator >= Time.fixedDeltaTime)
            {
                fixedAccumulator -= Time.fixedDeltaTime; Time.fixedTime += Time.fixedDeltaTime; Time.deltaTime = Time.fixedDeltaTime;
                foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) StandInObjects.Send(mb, "FixedUpdate");
            }
            Time.deltaTime = frameDelta;
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) StandInObjects.Send(mb, "Update");
            foreach (MonoBehaviour mb in Live()) foreach (Coroutine c in mb.routines.ToArray()) if (!mb.destroyed) c.Advance();
            foreach (MonoBehaviour mb in Live()) if (mb.started && mb.isActiveAndEnabled) StandInObjects.Send(mb, "LateUpdate");
            var due = StandInObjects.pendingDestroy.Where(p => p.due <= Time.time).ToList();
            StandInObjects.pendingDestroy.RemoveAll(p => p.due <= Time.time);
            foreach (var p in due) StandInObjects.Destroy(p.obj);
            StandInObjects.Compact();
        }
        static IEnumerable<MonoBehaviour> Live() { foreach (MonoBehaviour mb in StandInObjects.behaviours.ToArray()) if (!mb.destroyed) yield return mb; }

        /// <summary>Steps frames of deltaTime until at least the given seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = DefaultDeltaTime) { int n = Math.Max(1, (int)Math.Ceiling(seconds / deltaTime - 1e-4)); for (int i = 0; i < n; i++) Step(deltaTime); }
        public static void Steps(int frames, float deltaTime = DefaultDeltaTime) { for (int i = 0; i < frames; i++) Step(deltaTime); }

        /// <summary>GetKeyDown is true for exactly the next frame (GetKey too, unless held).</summary>
        public static void Press(KeyCode key) { Input.queuedDown.Add(key); }
        /// <summary>GetKeyDown for the next frame, GetKey until Release.</summary>
        public static void Hold(KeyCode key) { if (Input.held.Add(key)) Input.queuedDown.Add(key); }
        /// <summary>GetKey false from now, GetKeyUp true for the next frame.</summary>
        public static void Release(KeyCode key) { if (Input.held.Remove(key)) Input.queuedUp.Add(key); }

        /// <summary>
        /// Starts fresh: destroys every GameObject (OnDisable/OnDestroy run), marks every other live object destroyed,
        /// clears the clock, input, Random seed, cursor, EventSystem.current, the Photon room, registries, records and
        /// Errors; then raises Resetting, whose handlers may clear their own statics and build new objects.
        /// </summary>
        public static void Reset()
        {
            foreach (GameObject g in StandInObjects.Roots()) StandInObjects.Destroy(g);
            foreach (Object o in Object.live.ToArray()) o.destroyed = true;
            StandInObjects.Clear();
            clock = unscaledClock = scaledClock = 0;
            Time.time = Time.deltaTime = Time.unscaledTime = Time.unscaledDeltaTime = Time.realtimeSinceStartup = Time.fixedTime = 0f;
            Time.frameCount = 0; Time.timeScale = 1f; Time.fixedDeltaTime = 0.02f; fixedAccumulator = 0f;
            Input.held.Clear(); Input.down.Clear(); Input.up.Clear(); Input.queuedDown.Clear(); Input.queuedUp.Clear();
            Random.InitState(1);
            Physics.gravity = new Vector3(0, -9.81f, 0);
            Screen.width = 1920; Screen.height = 1080; Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            UnityEngine.EventSystems.EventSystem.current = null;
            RenderTexture.active = null;
            Photon.Pun.PhotonNetwork.StandInReset();
            Errors.Clear(); LogLines.Clear(); lock (BepInEx.Logging.ManualLogSource.Lines) BepInEx.Logging.ManualLogSource.Lines.Clear();
            try { Resetting?.Invoke(); } catch (Exception e) { Fail(e); }
        }

        internal static void Log(string level, object message)
        {
            string line = "[" + level.PadRight(7) + ":   Unity Log] " + message;
            LogLines.Add(line);
            if (Echo) Console.Out.WriteLine(line);
        }
        internal static void Fail(Exception e)
        {
            Errors.Add(e);
            Log("Error", e.GetType().Name + ": " + e.Message + Environment.NewLine + e.StackTrace);
        }
    }
}
