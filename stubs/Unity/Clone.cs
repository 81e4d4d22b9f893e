// Stand-in for UnityEngine's Object.Instantiate: copies a GameObject with its children and components, then wakes
// the copy. Plain, in-process; not Unity. Field rules (the engine's serialization rules, simply):
//  - values, enums, structs and strings are copied; references to engine objects are copied and, when they point into
//    the copied hierarchy, remapped to the copy;
//  - arrays and List<T> become new collections whose elements follow the same rules;
//  - instances of [Serializable] classes from outside the base class library are deep-copied;
//  - delegates, [NonSerialized] fields and any other object keep the value the copy's own constructor gave them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
#pragma warning disable SYSLIB0050 // reads the [Serializable]/[NonSerialized] flags only

namespace UnityEngine
{
    /// <summary>
    /// Instantiate first rebuilds the whole GameObject tree. CloneTree creates each GameObject and
    /// component and records original-to-copy entries in map, plus component pairs. Only then are
    /// the fields of every pair copied, so a reference to any object in the tree is remapped
    /// whatever its position. Placement and beforeWake come next, and only after them does each
    /// component get Added for waking. Plan caches each type's copyable fields, and Convert returns
    /// the Keep marker for values left to the copy's constructor.
    /// </summary>
    internal static class StandInClone
    {
        static readonly object Keep = new object();
        static readonly Dictionary<Type, FieldInfo[]> plans = new Dictionary<Type, FieldInfo[]>();
        static readonly MethodInfo memberwise = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>beforeWake (stand-in internal) sees the finished copy before any Awake/OnEnable runs on it.</summary>
        internal static Object Instantiate(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation, Action<GameObject> beforeWake = null)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null) return CloneAsset(original);
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var pairs = new List<(Component from, Component to)>();
            GameObject copy = CloneTree(source, map, pairs);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            copy.name = source.name + "(Clone)";
            if (parent != null)
            {
                copy.tf.SetParent(parent, false);
                if (worldPositionStays) { copy.tf.position = source.tf.position; copy.tf.rotation = source.tf.rotation; }
            }
            else if (source.tf.parentTf != null) { copy.tf.position = source.tf.position; copy.tf.rotation = source.tf.rotation; }
            if (position.HasValue) copy.tf.position = position.Value;
            if (rotation.HasValue) copy.tf.rotation = rotation.Value;
            beforeWake?.Invoke(copy);
            foreach (GameObject g in StandInObjects.Subtree(copy, false).ToList())
                foreach (Component c in g.components.ToList()) if (!c.destroyed && !(c is Transform)) StandInObjects.Added(c);
            return original is GameObject ? copy : (Object)map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, object> map, List<(Component, Component)> pairs)
        {
            GameObject g = new GameObject(source.name, source.tf is RectTransform ? new[] { typeof(RectTransform) } : Type.EmptyTypes);
            g.active = source.active; g.layer = source.layer; g.tag = source.tag; g.hideFlags = source.hideFlags;
            g.tf.CopyPlacementFrom(source.tf);
            if (source.tf is RectTransform sr && g.tf is RectTransform dr) dr.CopyRectFrom(sr);
            map[source] = g; map[source.tf] = g.tf;
            foreach (Component c in source.components)
            {
                if (c is Transform || c.destroyed) continue;
                Component d = StandInObjects.Create(c.GetType(), g);
                g.components.Add(d);
                map[c] = d; pairs.Add((c, d));
            }
            foreach (Transform child in source.tf.children)
            {
                if (child.destroyed) continue;
                GameObject cg = CloneTree(child.go, map, pairs);
                cg.tf.parentTf = g.tf; g.tf.children.Add(cg.tf);
            }
            return g;
        }

        static FieldInfo[] Plan(Type type)
        {
            if (plans.TryGetValue(type, out FieldInfo[] fields)) return fields;
            var list = new List<FieldInfo>();
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsDefined(typeof(StandInStateAttribute)) && (f.Attributes & FieldAttributes.NotSerialized) == 0 && !typeof(Delegate).IsAssignableFrom(f.FieldType)) list.Add(f);
            return plans[type] = list.ToArray();
        }

        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            foreach (FieldInfo f in Plan(from.GetType()))
            {
                object v = Convert(f.GetValue(from), map);
                if (!ReferenceEquals(v, Keep)) f.SetValue(to, v);
            }
        }

        static bool Bcl(Type t) => t.Assembly == typeof(object).Assembly || (t.Namespace != null && t.Namespace.StartsWith("System"));

        static object Convert(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out object m) ? m : o;
                case string _: return value;
                case Delegate _: return Keep;
            }
            Type t = value.GetType();
            if (t.IsValueType) return value;
            if (map.TryGetValue(value, out object done)) return done;
            if (value is Array a)
            {
                Array b = Array.CreateInstance(t.GetElementType(), a.Length);
                map[value] = b;
                for (int i = 0; i < a.Length; i++) { object e = Convert(a.GetValue(i), map); b.SetValue(ReferenceEquals(e, Keep) ? null : e, i); }
                return b;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                IList b = (IList)Activator.CreateInstance(t);
                map[value] = b;
                foreach (object x in (IList)value) { object e = Convert(x, map); b.Add(ReferenceEquals(e, Keep) ? null : e); }
                return b;
            }
            if ((t.Attributes & TypeAttributes.Serializable) != 0 && !Bcl(t) && !typeof(Delegate).IsAssignableFrom(t))
            {
                // a fresh instance when possible, so [NonSerialized] fields get their initial values
                object b = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                    ? Activator.CreateInstance(t, true) : memberwise.Invoke(value, null);
                map[value] = b;
                foreach (FieldInfo f in Plan(t))
                {
                    object e = Convert(f.GetValue(value), map);
                    if (!ReferenceEquals(e, Keep)) f.SetValue(b, e);
                }
                return b;
            }
            return Keep;
        }

        static Object CloneAsset(Object original)
        {
            // Other objects, such as materials, get a shallow member copy here, so reference
            // fields like a material's value dictionary stay shared with the original, unlike
            // Unity, which gives an independent copy.
            Object copy = (Object)memberwise.Invoke(original, null);
            copy.instanceId = ++Object.nextId; copy.destroyed = false;
            Object.live.Add(copy);
            copy.name = original.name + "(Clone)";
            return copy;
        }
    }
}
