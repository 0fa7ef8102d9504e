// Stand-in for the Unity engine: Object (identity, fake null, destroy, instantiate), ScriptableObject, attributes, Debug, Application.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // Base of every engine object: identity, name, and "destroyed counts as null".
    public partial class Object
    {
        static int s_NextId;
        [NonSerialized] internal int m_InstanceID = ++s_NextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";

        public string name { get => GetName(); set => SetName(value); }
        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public int GetInstanceID() => m_InstanceID;
        public override int GetHashCode() => m_InstanceID;
        public override bool Equals(object other) => other is Object o ? this == o : (other == null && IsNull(this));
        public override string ToString() => IsNull(this) ? "null" : name + " (" + GetType().FullName + ")";

        static bool IsNull(Object o) => (object)o == null || o.m_Destroyed;
        public static bool operator ==(Object x, Object y)
        {
            bool xn = IsNull(x), yn = IsNull(y);
            if (xn || yn) return xn && yn;
            return ReferenceEquals(x, y);
        }
        public static bool operator !=(Object x, Object y) => !(x == y);
        public static implicit operator bool(Object exists) => !IsNull(exists);

        // Acts at once (not deferred to the end of the frame).
        public static void Destroy(Object obj) => DestroyImmediate(obj);
        public static void Destroy(Object obj, float t)
        {
            if (t <= 0f) { DestroyImmediate(obj); return; }
            Host.Schedule(Time.time + t, () => DestroyImmediate(obj));
        }
        public static void DestroyImmediate(Object obj) => DestroyImmediate(obj, false);
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject go) go.DestroyTree(true);
            else if (obj is Transform t) t.gameObject.DestroyTree(true);
            else if (obj is Component c) c.DestroyComponent();
            else obj.m_Destroyed = true;
        }
        // Objects kept when the host unloads the scene (Host.UnloadScene).
        internal static readonly HashSet<GameObject> s_Kept = new HashSet<GameObject>();
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            if (go != null) s_Kept.Add(go.transform.root.gameObject);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Clone(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Clone(original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = (T)Clone(original, null, false);
            ObjTransform(clone)?.SetPositionAndRotation(position, rotation);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var clone = (T)Clone(original, parent, false);
            ObjTransform(clone)?.SetPositionAndRotation(position, rotation);
            return clone;
        }
        public static Object Instantiate(Object original) => Clone(original, null, false);
        public static Object Instantiate(Object original, Transform parent) => Clone(original, parent, false);
        public static Object Instantiate(Object original, Transform parent, bool instantiateInWorldSpace) => Clone(original, parent, instantiateInWorldSpace);

        static Transform ObjTransform(Object o) => o is GameObject g ? g.transform : (o as Component)?.transform;

        static Object Clone(Object original, Transform parent, bool worldStays)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject srcGo = original as GameObject ?? (original as Component)?.gameObject;
            if (srcGo == null)
            {
                // Objects with no GameObject are copied with MemberwiseClone, so arrays, lists and
                // other reference fields stay shared with the original, unlike Unity, which copies
                // the serialized data into the clone.
                var copy = (Object)original.MemberwiseClone();
                copy.m_InstanceID = ++s_NextId;
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<Object, Object>();
            var newGos = new List<GameObject>();
            GameObject root = CloneTree(srcGo, map, newGos);
            foreach (var pair in new List<KeyValuePair<Object, Object>>(map))
                if (pair.Key is Component)
                    CopyFields(pair.Key, pair.Value, map, 0);
            root.name = srcGo.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldStays);
            foreach (var go in newGos)
                foreach (var c in go.m_Components.ToArray())
                    c.OnAttached();
            foreach (var go in newGos)
                if (go.activeInHierarchy)
                    foreach (var c in go.m_Components.ToArray())
                        if (c is MonoBehaviour mb) mb.Activate();
            return map[original];
        }

        static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map, List<GameObject> all)
        {
            var go = new GameObject(src.name, src.transform is RectTransform);
            go.m_ActiveSelf = src.m_ActiveSelf;
            go.m_Tag = src.m_Tag;
            go.m_Layer = src.m_Layer;
            map[src] = go;
            map[src.transform] = go.transform;
            all.Add(go);
            foreach (var c in src.m_Components)
            {
                if (c is Transform || c == null) continue;
                var newComponent = (Component)Activator.CreateInstance(c.GetType(), true);
                newComponent.m_GameObject = go;
                go.m_Components.Add(newComponent);
                map[c] = newComponent;
            }
            foreach (var child in src.transform.m_Children)
            {
                var newChild = CloneTree(child.gameObject, map, all);
                newChild.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(newChild.transform);
            }
            return go;
        }

        // Fields Unity would serialize: the engine's own state, public or [SerializeField] fields of serializable types.
        static readonly Dictionary<Type, FieldInfo[]> s_CopyFields = new Dictionary<Type, FieldInfo[]>();

        static FieldInfo[] FieldsToCopy(Type type)
        {
            lock (s_CopyFields)
            {
                if (s_CopyFields.TryGetValue(type, out var fs)) return fs;
                var list = new List<FieldInfo>();
                for (var t = type; t != null && t != typeof(Component) && t != typeof(Object) && t != typeof(object); t = t.BaseType)
                {
                    bool own = t.Assembly == typeof(Object).Assembly;
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (f.IsDefined(typeof(NonSerializedAttribute), false) || !Copyable(f.FieldType)) continue;
                        if (!own && (f.IsInitOnly || (!f.IsPublic && !f.IsDefined(typeof(SerializeField), false)))) continue;
                        list.Add(f);
                    }
                }
                return s_CopyFields[type] = list.ToArray();
            }
        }

        static bool Copyable(Type t)
        {
            if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && Copyable(t.GetElementType());
            if (t.IsGenericType) return t.GetGenericTypeDefinition() == typeof(List<>) && Copyable(t.GetGenericArguments()[0]);
            if (typeof(Delegate).IsAssignableFrom(t) || t.IsInterface || t.IsAbstract) return false;
            return t.Assembly == typeof(Object).Assembly || (t.IsDefined(typeof(SerializableAttribute), false) && t.Namespace?.StartsWith("System") != true);
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map, int depth)
        {
            foreach (var f in FieldsToCopy(src.GetType()))
                f.SetValue(dst, Remap(f.GetValue(src), map, depth));
        }

        static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case string _: return value;
                case Object o: return map.TryGetValue(o, out var mapped) ? mapped : o;
                // The clone gets a new, empty event of the same type, so listeners on the
                // original, persistent ones included, are not carried over, unlike Unity, which
                // copies persistent listeners with the other serialized data.
                case Events.UnityEventBase e: return Activator.CreateInstance(e.GetType(), true);
                case Array a:
                    var na = (Array)a.Clone();
                    for (int i = 0; i < na.Length; i++) na.SetValue(Remap(a.GetValue(i), map, depth), i);
                    return na;
                case IList l when value.GetType().IsGenericType:
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var x in l) nl.Add(Remap(x, map, depth));
                    return nl;
                default:
                    var t = value.GetType();
                    if (t.IsPrimitive || t.IsEnum || depth > 8) return value;
                    var copy = t.IsValueType ? value : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(t);
                    CopyFields(value, copy, map, depth + 1);
                    return copy;
            }
        }

        public static T FindObjectOfType<T>() where T : Object => (T)FindObjectOfType(typeof(T), false);
        public static Object FindObjectOfType(Type type) => FindObjectOfType(type, false);
        public static Object FindObjectOfType(Type type, bool includeInactive)
        {
            var all = FindObjectsOfType(type, includeInactive);
            return all.Length > 0 ? all[0] : null;
        }
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object
        {
            var found = FindObjectsOfType(typeof(T), includeInactive);
            var r = new T[found.Length];
            Array.Copy(found, r, found.Length);
            return r;
        }
        public static Object[] FindObjectsOfType(Type type) => FindObjectsOfType(type, false);
        public static Object[] FindObjectsOfType(Type type, bool includeInactive)
        {
            var r = new List<Object>();
            foreach (var go in GameObject.s_All.ToArray())
            {
                if (go.m_Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (type.IsInstanceOfType(go)) r.Add(go);
                foreach (var c in go.m_Components)
                    if (type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled)) r.Add(c);
            }
            return r.ToArray();
        }
    }

    // Asset-like object with no GameObject.
    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            // Only Awake is sent to the new instance; Unity also calls OnEnable on a
            // ScriptableObject made by CreateInstance.
            Behaviour.Messages.Get(type).Awake?.Invoke(so, null);
            return so;
        }
    }

    [AttributeUsage(AttributeTargets.Field)] public sealed partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed partial class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed partial class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed partial class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; }
        public RequireComponent(Type requiredComponent, Type requiredComponent2, Type requiredComponent3) { m_Type0 = requiredComponent; m_Type1 = requiredComponent2; m_Type2 = requiredComponent3; }
    }

    // Logging goes to the process console.
    public static partial class Debug
    {
        public static void Log(object message) => Write("", message);
        /// <summary>
        /// The context argument is ignored in this stub and only the message reaches the console,
        /// unlike Unity, which uses the context to link the log entry to that object.
        /// </summary>
        public static void Log(object message, Object context) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogWarning(object message, Object context) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        public static void LogError(object message, Object context) => Write("Error: ", message);
        public static void LogException(Exception exception) => Write("Exception: ", exception);
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);
        public static void Assert(bool condition) { if (!condition) Write("Assert: ", "failed"); }
        static void Write(string prefix, object message) => System.Console.WriteLine(prefix + message);
    }
}
