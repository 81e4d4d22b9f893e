// Stand-in for UnityEngine's core object model (Object, GameObject, Component, Behaviour, MonoBehaviour, Transform,
// RectTransform, Resources): plain, in-process, written from the callers in src/Runtime; not Unity.
// Messages (Awake, OnEnable, Start, Update, FixedUpdate, LateUpdate, OnDisable, OnDestroy) are found by name on the
// behaviour's own class chain and called by this file and by StandInFrames (Frames.cs). An exception thrown by a
// message is logged and kept in StandInFrames.Errors, and the caller goes on, as in the engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>Marks stand-in bookkeeping fields that Object.Instantiate must not copy.</summary>
    [AttributeUsage(AttributeTargets.Field)] internal sealed class StandInStateAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        /// <summary>
        /// Only one required type is kept here. Unity's RequireComponent also takes two or three
        /// types, stored in m_Type1 and m_Type2, and AddComponent adds all of them.
        /// </summary>
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        [StandInState] internal bool destroyed;
        [StandInState] internal int instanceId;
        [StandInState] internal bool dontDestroyOnLoad;
        [StandInState] string objectName = "";
        [StandInState] internal static int nextId;
        [StandInState] internal static readonly List<Object> live = new List<Object>();

        public Object() { instanceId = ++nextId; live.Add(this); }

        public virtual string name { get => objectName; set => objectName = value ?? ""; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        static bool Gone(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) { bool ga = Gone(a), gb = Gone(b); return ga || gb ? ga && gb : ReferenceEquals(a, b); }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object exists) => !Gone(exists);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        /// <summary>
        /// This stub destroys the object at once, running OnDisable and OnDestroy before returning.
        /// Unity only marks the object and destroys it after the current Update loop, so there it
        /// still tests as alive until then.
        /// </summary>
        public static void Destroy(Object obj) { StandInObjects.Destroy(obj); }
        /// <summary>
        /// A delay of zero or less also destroys the object at once here. Unity still waits until
        /// the end of the frame.
        /// </summary>
        public static void Destroy(Object obj, float t) { if (t <= 0f) StandInObjects.Destroy(obj); else if (!Gone(obj)) StandInObjects.DestroyLater(obj, Time.time + t); }
        public static void DestroyImmediate(Object obj) { StandInObjects.Destroy(obj); }
        /// <summary>
        /// allowDestroyingAssets is ignored here, and any object is destroyed. Unity refuses to
        /// destroy assets unless that argument is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets) { StandInObjects.Destroy(obj); }
        /// <summary>
        /// Any GameObject is marked here, children included. Unity applies DontDestroyOnLoad only
        /// to root GameObjects and warns for the others.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { if (target is Component c) target = c.gameObject; if (!Gone(target)) target.dontDestroyOnLoad = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)StandInClone.Instantiate(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)StandInClone.Instantiate(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)StandInClone.Instantiate(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)StandInClone.Instantiate(original, null, false, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)StandInClone.Instantiate(original, parent, false, position, rotation);

        /// <summary>A live object of type T on an active GameObject (components) or any live object of type T.</summary>
        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            live.Where(o => !o.destroyed && o is T && (!(o is Component c) || c.gameObject != null && c.gameObject.activeInHierarchy) && !(o is GameObject g && !g.activeInHierarchy)).Cast<T>().ToArray();
        /// <summary>
        /// sortMode is ignored here, and results come in creation order whichever mode is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsOfType<T>();
    }
    public enum FindObjectsSortMode { None, InstanceID }

    public static class Resources
    {
        /// <summary>Every live object of the type, active or not (templates included).</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.Where(o => !o.destroyed && o is T).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.live.Where(o => !o.destroyed && type.IsInstanceOfType(o)).ToArray();
    }

    public sealed class GameObject : Object
    {
        [StandInState] internal readonly List<Component> components = new List<Component>();
        [StandInState] internal Transform tf;
        [StandInState] internal bool active = true;
        [ThreadStatic] internal static GameObject constructing;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Type.EmptyTypes) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && components.Any(t => t != null && typeof(RectTransform).IsAssignableFrom(t));
            tf = (Transform)StandInObjects.Create(rect ? typeof(RectTransform) : typeof(Transform), this);
            this.components.Add(tf);
            if (components != null) foreach (Type t in components) if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => tf;
        public GameObject gameObject => this;
        /// <summary>
        /// Any int is stored here. Unity accepts only layers 0 to 31 and logs an error otherwise.
        /// </summary>
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted here. In Unity, setting a tag that is not defined in the project
        /// throws, and CompareTag with an undefined tag logs an error.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public bool CompareTag(string t) => tag == t;
        public bool activeSelf => active;
        public bool activeInHierarchy { get { for (Transform t = tf; t != null; t = t.parentTf) if (!t.gameObject.active) return false; return !destroyed; } }
        public bool isStatic { get; set; }

        public void SetActive(bool value)
        {
            if (destroyed || active == value) return;
            bool before = activeInHierarchy; active = value;
            if (before != activeInHierarchy) StandInObjects.ActivationChanged(this, !before);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (destroyed) throw new InvalidOperationException("AddComponent on a destroyed GameObject " + name);
            foreach (RequireComponent req in componentType.GetCustomAttributes<RequireComponent>(true))
                if (req.m_Type0 != null && GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(tf)) return tf;
                return StandInObjects.ReplaceTransform(this, componentType);
            }
            Component c = StandInObjects.Create(componentType, this);
            components.Add(c);
            StandInObjects.Added(c);
            return c;
        }

        public T GetComponent<T>() { foreach (Component c in components) if (!c.destroyed && c is T t) return t; return default; }
        public Component GetComponent(Type type) { foreach (Component c in components) if (!c.destroyed && type.IsInstanceOfType(c)) return c; return null; }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { foreach (T t in StandInObjects.InChildren<T>(this, includeInactive)) return t; return default; }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => StandInObjects.InChildren<T>(this, includeInactive).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) { foreach (T t in StandInObjects.InParents<T>(this, includeInactive)) return t; return default; }
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => StandInObjects.InParents<T>(this, includeInactive).ToArray();

        /// <summary>An active GameObject with this name (or "a/b" path from a root).</summary>
        public static GameObject Find(string name)
        {
            if (name == null) return null;
            if (name.Contains('/'))
            {
                string[] parts = name.Trim('/').Split('/');
                foreach (GameObject root in StandInObjects.Roots())
                    if (root.name == parts[0] && root.activeInHierarchy)
                    {
                        Transform t = parts.Length == 1 ? root.tf : root.tf.Find(string.Join("/", parts.Skip(1)));
                        if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
                    }
                return null;
            }
            foreach (Object o in live) if (o is GameObject g && !g.destroyed && g.name == name && g.activeInHierarchy) return g;
            return null;
        }

        /// <summary>A GameObject named after the primitive with a MeshRenderer and a matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            // The MeshFilter gets no mesh here. Unity assigns the built-in primitive mesh and a
            // default material.
            go.AddComponent<MeshFilter>(); go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad fall through to a BoxCollider here. Unity gives them a
                // MeshCollider.
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        [StandInState] internal GameObject go;
        public Component() { go = GameObject.constructing; }
        public GameObject gameObject => go;
        public Transform transform => go?.tf;
        public override string name { get => go != null ? go.name : base.name; set { if (go != null) go.name = value; else base.name = value; } }
        public string tag { get => go?.tag; set { if (go != null) go.tag = value; } }
        public bool CompareTag(string t) => go != null && go.tag == t;
        public T GetComponent<T>() => go == null ? default : go.GetComponent<T>();
        public Component GetComponent(Type type) => go?.GetComponent(type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => go == null ? new T[0] : go.GetComponents<T>();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go == null ? default : go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go == null ? new T[0] : go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => go == null ? default : go.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => go == null ? new T[0] : go.GetComponentsInParent<T>(includeInactive);
        /// <summary>Stand-in hook: runs once when the component is destroyed, whether or not it ever woke.</summary>
        internal virtual void StandInDestroyed() { }
    }

    public class Behaviour : Component
    {
        bool enabledSelf = true;
        public bool enabled
        {
            get => enabledSelf;
            set
            {
                if (enabledSelf == value || destroyed) { enabledSelf = value; return; }
                enabledSelf = value;
                if (this is MonoBehaviour mb && go != null && go.activeInHierarchy)
                {
                    if (value) { if (!mb.awoken) { mb.awoken = true; StandInObjects.Send(mb, "Awake"); } if (enabledSelf && !destroyed) StandInObjects.Send(mb, "OnEnable"); }
                    else if (mb.awoken) StandInObjects.Send(mb, "OnDisable");
                }
            }
        }
        public bool isActiveAndEnabled => !destroyed && enabledSelf && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        [StandInState] internal bool awoken, started;
        [StandInState] internal readonly List<Coroutine> routines = new List<Coroutine>();

        /// <summary>Runs the routine to its first yield now, then once per frame from StandInFrames.Step.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException(nameof(routine));
            if (go == null || !go.activeInHierarchy) { StandInFrames.Log("Error", "Coroutine couldn't be started because the game object '" + name + "' is inactive!"); return null; }
            Coroutine c = new Coroutine(this, routine);
            routines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Stop(); }
        public void StopCoroutine(IEnumerator routine) { foreach (Coroutine c in routines.ToArray()) if (c.root == routine) c.Stop(); }
        public void StopAllCoroutines() { foreach (Coroutine c in routines.ToArray()) c.Stop(); routines.Clear(); }
        public static void print(object message) => Debug.Log(message);
    }

    public class Transform : Component, IEnumerable
    {
        [StandInState] internal Transform parentTf;
        [StandInState] internal readonly List<Transform> children = new List<Transform>();
        internal Vector3 localPos;
        Quaternion localRot = Quaternion.identity;
        Vector3 localScl = Vector3.one;

        internal virtual Vector3 LocalPosition { get => localPos; set => localPos = value; }
        public Vector3 localPosition { get => LocalPosition; set => LocalPosition = value; }
        public Quaternion localRotation { get => localRot; set => localRot = value; }
        public Vector3 localScale { get => localScl; set => localScl = value; }
        public Vector3 localEulerAngles { get => localRot.eulerAngles; set => localRot = Quaternion.Euler(value); }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }

        public Vector3 position
        {
            get => parentTf == null ? LocalPosition : parentTf.TransformPoint(LocalPosition);
            set => LocalPosition = parentTf == null ? value : parentTf.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => parentTf == null ? localRot : parentTf.rotation * localRot;
            set => localRot = parentTf == null ? value : Quaternion.Inverse(parentTf.rotation) * value;
        }
        public Vector3 lossyScale => parentTf == null ? localScl : Vector3.Scale(parentTf.lossyScale, localScl);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = LocalPosition + localRot * Vector3.Scale(localScl, p);
            return parentTf == null ? local : parentTf.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (parentTf != null) p = parentTf.InverseTransformPoint(p);
            Vector3 v = Quaternion.Inverse(localRot) * (p - LocalPosition);
            return new Vector3(Div(v.x, localScl.x), Div(v.y, localScl.y), Div(v.z, localScl.z));
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        static float Div(float a, float b) => b == 0f ? 0f : a / b;

        public Transform parent { get => parentTf; set => SetParent(value, true); }
        public Transform root { get { Transform t = this; while (t.parentTf != null) t = t.parentTf; return t; } }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root always reports index 0 here, and SetAsFirstSibling and SetAsLastSibling do
        /// nothing for it. In Unity, a root's sibling index is its place among the scene's root
        /// objects, and those calls reorder it there.
        /// </summary>
        public int GetSiblingIndex() => parentTf == null ? 0 : parentTf.children.IndexOf(this);
        public void SetAsLastSibling() { if (parentTf != null) { parentTf.children.Remove(this); parentTf.children.Add(this); } }
        public void SetAsFirstSibling() { if (parentTf != null) { parentTf.children.Remove(this); parentTf.children.Insert(0, this); } }
        public bool IsChildOf(Transform p) { for (Transform t = this; t != null; t = t.parentTf) if (t == p) return true; return false; }
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p is not null && p.destroyed) p = null;
            if (p == parentTf) return;
            if (p != null && p.IsChildOf(this)) throw new InvalidOperationException("SetParent would make a loop");
            bool before = go != null && go.activeInHierarchy;
            Vector3 wp = position; Quaternion wr = rotation; Vector3 ws = lossyScale;
            parentTf?.children.Remove(this);
            parentTf = p;
            p?.children.Add(this);
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScl = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            if (go != null && before != go.activeInHierarchy) StandInObjects.ActivationChanged(go, !before);
        }
        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void Translate(Vector3 d) { position += rotation * d; }
        public void Rotate(Vector3 euler) { localRot = localRot * Quaternion.Euler(euler); }
        public void LookAt(Vector3 worldPosition) { rotation = Quaternion.LookRotation(worldPosition - position); }

        /// <summary>A direct child by name, or a descendant by "a/b" path.</summary>
        public Transform Find(string n)
        {
            if (n == null) return null;
            Transform t = this;
            foreach (string part in n.Split('/'))
            {
                if (part.Length == 0) continue;
                Transform next = null;
                foreach (Transform c in t.children) if (!c.destroyed && c.name == part) { next = c; break; }
                if (next == null) return null;
                t = next;
            }
            return t;
        }
        internal void CopyPlacementFrom(Transform other) { localPos = other.localPos; localRot = other.localRot; localScl = other.localScl; }
    }

    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal, Vertical }
        public enum Edge { Left, Right, Top, Bottom }
        Vector2 anchorMinV = new Vector2(0.5f, 0.5f), anchorMaxV = new Vector2(0.5f, 0.5f), pivotV = new Vector2(0.5f, 0.5f), sizeDeltaV = new Vector2(100, 100), anchored;
        float localZ;

        public Vector2 anchorMin { get => anchorMinV; set => anchorMinV = value; }
        public Vector2 anchorMax { get => anchorMaxV; set => anchorMaxV = value; }
        public Vector2 pivot { get => pivotV; set => pivotV = value; }
        public Vector2 sizeDelta { get => sizeDeltaV; set => sizeDeltaV = value; }
        public Vector2 anchoredPosition { get => anchored; set => anchored = value; }
        public Vector3 anchoredPosition3D { get => new Vector3(anchored.x, anchored.y, localZ); set { anchored = value; localZ = value.z; } }

        Rect ParentRect => parentTf is RectTransform p ? p.rect : new Rect(0, 0, Screen.width, Screen.height);
        /// <summary>Size: the anchors' share of the parent rect plus sizeDelta; a root screen-space overlay canvas covers the screen.</summary>
        Vector2 Size { get { if (!(parentTf is RectTransform) && GetComponent<Canvas>() is Canvas c && c.renderMode == RenderMode.ScreenSpaceOverlay) return new Vector2(Screen.width, Screen.height); Rect pr = ParentRect; return new Vector2(pr.width * (anchorMaxV.x - anchorMinV.x) + sizeDeltaV.x, pr.height * (anchorMaxV.y - anchorMinV.y) + sizeDeltaV.y); } }
        public Rect rect { get { Vector2 s = Size; return new Rect(-pivotV.x * s.x, -pivotV.y * s.y, s.x, s.y); } }
        /// <summary>The local position is the anchor reference point in the parent rect plus anchoredPosition.</summary>
        Vector2 AnchorPoint
        {
            get
            {
                if (!(parentTf is RectTransform)) return Vector2.zero;
                Rect pr = ParentRect;
                Vector2 a = new Vector2(Mathf.Lerp(anchorMinV.x, anchorMaxV.x, pivotV.x), Mathf.Lerp(anchorMinV.y, anchorMaxV.y, pivotV.y));
                return new Vector2(pr.x + pr.width * a.x, pr.y + pr.height * a.y);
            }
        }
        internal override Vector3 LocalPosition
        {
            get { Vector2 p = AnchorPoint + anchored; return new Vector3(p.x, p.y, localZ); }
            set { anchored = new Vector2(value.x, value.y) - AnchorPoint; localZ = value.z; }
        }
        public Vector2 offsetMin
        {
            get => anchored - Vector2.Scale(sizeDeltaV, pivotV);
            set { Vector2 d = value - offsetMin; sizeDeltaV -= d; anchored += Vector2.Scale(d, Vector2.one - pivotV); }
        }
        public Vector2 offsetMax
        {
            get => anchored + Vector2.Scale(sizeDeltaV, Vector2.one - pivotV);
            set { Vector2 d = value - offsetMax; sizeDeltaV += d; anchored += Vector2.Scale(d, pivotV); }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Rect pr = ParentRect;
            if (axis == Axis.Horizontal) sizeDeltaV.x = size - pr.width * (anchorMaxV.x - anchorMinV.x);
            else sizeDeltaV.y = size - pr.height * (anchorMaxV.y - anchorMinV.y);
        }
        /// <summary>Corners in world space: bottom-left, top-left, top-right, bottom-right.</summary>
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            Rect r = rect;
            fourCornersArray[0] = TransformPoint(new Vector3(r.xMin, r.yMin));
            fourCornersArray[1] = TransformPoint(new Vector3(r.xMin, r.yMax));
            fourCornersArray[2] = TransformPoint(new Vector3(r.xMax, r.yMax));
            fourCornersArray[3] = TransformPoint(new Vector3(r.xMax, r.yMin));
        }
        internal void CopyRectFrom(RectTransform o) { anchorMinV = o.anchorMinV; anchorMaxV = o.anchorMaxV; pivotV = o.pivotV; sizeDeltaV = o.sizeDeltaV; anchored = o.anchored; localZ = o.localZ; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are plain settable values here, 1920 by 1080 unless a caller changes
        /// them. Unity's Screen.width and Screen.height are read-only and follow the actual window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
    }

    public static class Debug
    {
        public static void Log(object message) => StandInFrames.Log("Info", message);
        public static void LogWarning(object message) => StandInFrames.Log("Warning", message);
        public static void LogError(object message) => StandInFrames.Log("Error", message);
        public static void LogException(Exception exception) => StandInFrames.Fail(exception);
    }

    /// <summary>The stand-in's object bookkeeping: creation, messages, activation, destruction.</summary>
    internal static class StandInObjects
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<(Object obj, float due)> pendingDestroy = new List<(Object, float)>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        internal static Component Create(Type type, GameObject owner)
        {
            if (type.IsAbstract || !typeof(Component).IsAssignableFrom(type)) throw new ArgumentException("Cannot add component of type " + type);
            GameObject prev = GameObject.constructing; GameObject.constructing = owner;
            try { Component c = (Component)Activator.CreateInstance(type, true); c.go = owner; return c; }
            catch (TargetInvocationException e) { throw e.InnerException ?? e; }
            finally { GameObject.constructing = prev; }
        }

        /// <summary>Adds a component without waking it (the caller wakes it with Added).</summary>
        internal static Component AddQuietly(GameObject go, Type type) { Component c = Create(type, go); go.components.Add(c); return c; }

        /// <summary>A component just joined its GameObject: Awake and OnEnable run if the object is active.</summary>
        internal static void Added(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (!c.go.activeInHierarchy) return;
            mb.awoken = true; Send(mb, "Awake");
            if (mb.enabled && !mb.destroyed && c.go.activeInHierarchy) Send(mb, "OnEnable");
        }

        internal static Transform ReplaceTransform(GameObject go, Type type)
        {
            Transform old = go.tf, t = (Transform)Create(type, go);
            t.CopyPlacementFrom(old);
            t.parentTf = old.parentTf;
            if (old.parentTf != null) old.parentTf.children[old.parentTf.children.IndexOf(old)] = t;
            foreach (Transform c in old.children) { c.parentTf = t; t.children.Add(c); }
            old.children.Clear(); old.parentTf = null; old.destroyed = true;
            go.components[go.components.IndexOf(old)] = t; go.tf = t;
            return t;
        }

        internal static MethodInfo Message(Type type, string name)
        {
            if (messages.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (m != null && (m.IsGenericMethodDefinition || m.ReturnType != typeof(void) && m.ReturnType != typeof(IEnumerator))) m = null;
            messages[(type, name)] = m;
            return m;
        }
        internal static void Send(MonoBehaviour mb, string name)
        {
            MethodInfo m = Message(mb.GetType(), name);
            if (m == null) return;
            try
            {
                object r = m.Invoke(mb, null);
                if (r is IEnumerator e && name == "Start") mb.StartCoroutine(e);
            }
            catch (TargetInvocationException e) { StandInFrames.Fail(e.InnerException ?? e); }
            catch (Exception e) { StandInFrames.Fail(e); }
        }

        internal static IEnumerable<GameObject> Subtree(GameObject root, bool skipInactive)
        {
            var stack = new Stack<Transform>(); stack.Push(root.tf);
            while (stack.Count > 0)
            {
                Transform t = stack.Pop();
                if (t.destroyed || skipInactive && t != root.tf && !t.go.active) continue;
                yield return t.go;
                for (int i = t.children.Count - 1; i >= 0; i--) stack.Push(t.children[i]);
            }
        }
        internal static IEnumerable<T> InChildren<T>(GameObject root, bool includeInactive)
        {
            if (!includeInactive && !root.activeInHierarchy) yield break;
            foreach (GameObject g in Subtree(root, !includeInactive).ToList())
                foreach (Component c in g.components.ToList()) if (!c.destroyed && c is T t) yield return t;
        }
        internal static IEnumerable<T> InParents<T>(GameObject start, bool includeInactive)
        {
            for (Transform t = start.tf; t != null; t = t.parentTf)
            {
                if (!includeInactive && !t.go.activeInHierarchy) continue;
                foreach (Component c in t.go.components) if (!c.destroyed && c is T x) yield return x;
            }
        }
        internal static IEnumerable<GameObject> Roots() => Object.live.OfType<GameObject>().Where(g => !g.destroyed && g.tf.parentTf == null).ToList();

        /// <summary>The subtree under root changed its activeInHierarchy to nowActive.</summary>
        internal static void ActivationChanged(GameObject root, bool nowActive)
        {
            foreach (GameObject g in Subtree(root, true).ToList())
                foreach (Component c in g.components.ToList())
                {
                    if (!(c is MonoBehaviour mb) || mb.destroyed) continue;
                    if (nowActive)
                    {
                        if (!g.activeInHierarchy) break;
                        if (!mb.awoken) { mb.awoken = true; Send(mb, "Awake"); }
                        if (mb.enabled && !mb.destroyed && g.activeInHierarchy) Send(mb, "OnEnable");
                    }
                    else
                    {
                        foreach (Coroutine r in mb.routines.ToArray()) r.Stop();
                        mb.routines.Clear();
                        if (mb.enabled && mb.awoken) Send(mb, "OnDisable");
                    }
                }
        }

        internal static void DestroyLater(Object obj, float due) { pendingDestroy.Add((obj, due)); }
        internal static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject g) DestroyGameObject(g);
            else if (obj is Transform t) { if (t.go != null) DestroyGameObject(t.go); }
            else if (obj is Component c) DestroyComponent(c, true);
            else obj.destroyed = true;
        }
        static void DestroyGameObject(GameObject g)
        {
            if (g.destroyed) return;
            bool wasActive = g.activeInHierarchy;
            List<GameObject> all = Subtree(g, false).ToList();
            if (wasActive)
                foreach (GameObject x in all)
                {
                    if (!x.activeInHierarchy) continue;
                    foreach (Component c in x.components.ToList()) if (c is MonoBehaviour mb && !mb.destroyed && mb.enabled && mb.awoken) Send(mb, "OnDisable");
                }
            foreach (GameObject x in all)
                foreach (Component c in x.components.ToList()) if (!(c is Transform)) DestroyComponent(c, false);
            g.tf.parentTf?.children.Remove(g.tf);
            g.tf.parentTf = null;
            foreach (GameObject x in all) { x.tf.destroyed = true; x.destroyed = true; }
        }
        static void DestroyComponent(Component c, bool disable)
        {
            if (c.destroyed) return;
            if (c is MonoBehaviour mb)
            {
                if (disable && mb.enabled && mb.awoken && c.go != null && c.go.activeInHierarchy) Send(mb, "OnDisable");
                foreach (Coroutine r in mb.routines.ToArray()) r.Stop();
                mb.routines.Clear();
                if (mb.awoken) Send(mb, "OnDestroy");
                behaviours.Remove(mb);
            }
            try { c.StandInDestroyed(); } catch (Exception e) { StandInFrames.Fail(e); }
            c.destroyed = true;
            c.go?.components.Remove(c);
        }

        /// <summary>Drops destroyed objects from the registry now and then.</summary>
        internal static void Compact() { if (Object.live.Count > 1024) Object.live.RemoveAll(o => o.destroyed); }
        internal static void Clear()
        {
            behaviours.Clear(); pendingDestroy.Clear(); Object.live.Clear();
        }
    }
}
