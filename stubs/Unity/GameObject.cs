// Stand-in for the Unity engine: GameObject and Component (components, activation, lookups).
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // A node of the scene: a transform, components, active flag, tag and layer.
    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> s_All = new List<GameObject>();
        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal bool m_ActiveSelf = true;
        [NonSerialized] internal string m_Tag = "Untagged";
        [NonSerialized] internal int m_Layer;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, false) { }
        public GameObject(string name, params Type[] components) : this(name, Array.IndexOf(components ?? new Type[0], typeof(RectTransform)) >= 0)
        {
            if (components == null) return;
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }
        internal GameObject(string name, bool rect)
        {
            this.name = name;
            var t = rect ? new RectTransform() : new Transform(true);
            t.m_GameObject = this;
            m_Components.Add(t);
            s_All.Add(this);
        }

        public GameObject gameObject => this;
        public Transform transform => (Transform)m_Components[0];
        public bool activeSelf => m_ActiveSelf;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.m_Parent)
                    if (!t.gameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }
        /// <summary>
        /// This stub accepts any string and turns null into Untagged, unlike Unity, which rejects a
        /// tag that is not defined in the project.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        /// <summary>
        /// This stub stores any int, unlike Unity, which only accepts layers 0 to 31 and logs an
        /// error for others.
        /// </summary>
        public int layer { get => m_Layer; set => m_Layer = value; }
        public bool CompareTag(string tag) => m_Tag == tag;

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value || m_Destroyed) return;
            bool before = activeInHierarchy;
            m_ActiveSelf = value;
            if (before != activeInHierarchy) PropagateActive(value);
        }

        internal void SetActiveChanged(bool active) => PropagateActive(active);
        void PropagateActive(bool active)
        {
            foreach (var c in m_Components.ToArray())
                if (c is Behaviour b && !b.m_Destroyed)
                {
                    if (active) b.Activate(); else b.Deactivate(true);
                    if (active != activeInHierarchy) return;
                }
            foreach (var child in transform.m_Children.ToArray())
                if (child.gameObject.m_ActiveSelf) child.gameObject.PropagateActive(active);
        }

        internal void DestroyTree(bool detach)
        {
            if (m_Destroyed) return;
            if (activeInHierarchy) { m_ActiveSelf = false; PropagateActive(false); m_ActiveSelf = true; }
            foreach (var child in transform.m_Children.ToArray()) child.gameObject.DestroyTree(false);
            foreach (var c in m_Components.ToArray())
            {
                if (c is Behaviour b) b.Destroyed();
                c.m_Destroyed = true;
                c.OnDetached();
            }
            m_Destroyed = true;
            s_All.Remove(this);
            if (detach && transform.m_Parent != null)
            {
                transform.m_Parent.m_Children.Remove(transform);
                transform.m_Parent = null;
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (componentType == null || m_Destroyed) return null;
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType == typeof(RectTransform) && !(transform is RectTransform)) transform.ReplaceWithRect();
                return transform;
            }
            if (componentType.IsAbstract || componentType.IsInterface) { Debug.LogError("Cannot add abstract component " + componentType.Name); return null; }
            for (var t = componentType; t != null && t != typeof(Component); t = t.BaseType)
                if (t.IsDefined(typeof(DisallowMultipleComponent), false))
                    foreach (var c in m_Components)
                        if (t.IsInstanceOfType(c) && !c.m_Destroyed)
                        {
                            Debug.LogWarning("Can't add component '" + componentType.Name + "' to " + name + " because it already has a " + t.Name);
                            return null;
                        }
            foreach (RequireComponent req in componentType.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var required in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
                    if (required != null && GetComponent(required) == null && !required.IsAbstract) AddComponent(required);
            var comp = (Component)Activator.CreateInstance(componentType, true);
            comp.m_GameObject = this;
            m_Components.Add(comp);
            comp.OnAttached();
            if (comp is Behaviour b && activeInHierarchy) b.Activate();
            return comp;
        }

        /// <summary>
        /// A type that is neither a component nor an interface finds nothing and gives the default
        /// here, unlike Unity, which throws an ArgumentException for such a type.
        /// </summary>
        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            return null;
        }
        public Component GetComponent(string type)
        {
            foreach (var c in m_Components)
                if (c.GetType().Name == type && !c.m_Destroyed) return c;
            return null;
        }
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null && !(component is Object o && o == null); }
        public T[] GetComponents<T>() => ToArray<T>(Collect(typeof(T), false, false, true));
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public Component[] GetComponents(Type type) => Collect(type, false, false, true).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type) => GetComponentInChildren(type, false);
        public Component GetComponentInChildren(Type type, bool includeInactive)
        {
            var found = Collect(type, true, includeInactive, false);
            return found.Count > 0 ? found[0] : null;
        }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => ToArray<T>(Collect(typeof(T), true, includeInactive, true));
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) { result.Clear(); result.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public void GetComponentsInChildren<T>(List<T> result) => GetComponentsInChildren(false, result);
        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false) => Collect(type, true, includeInactive, true).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type) => GetComponentInParent(type, false);
        public Component GetComponentInParent(Type type, bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var found = new List<Component>();
            for (var t = transform; t != null; t = t.m_Parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                    found.AddRange(t.gameObject.Collect(typeof(T), false, true, true));
            return ToArray<T>(found);
        }

        internal List<Component> Collect(Type type, bool children, bool includeInactive, bool all)
        {
            var r = new List<Component>();
            CollectInto(r, type, children, includeInactive, all);
            return r;
        }
        void CollectInto(List<Component> r, Type type, bool children, bool includeInactive, bool all)
        {
            if (children && !includeInactive && !activeInHierarchy) return;
            foreach (var c in m_Components)
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) { r.Add(c); if (!all) return; }
            if (!children) return;
            foreach (var child in transform.m_Children)
            {
                child.gameObject.CollectInto(r, type, true, includeInactive, all);
                if (!all && r.Count > 0) return;
            }
        }
        static T[] ToArray<T>(List<Component> l)
        {
            var a = new T[l.Count];
            for (int i = 0; i < a.Length; i++) a[i] = (T)(object)l[i];
            return a;
        }

        /// <summary>
        /// A name holding '/' is compared as plain text in this stub, unlike Unity, which reads it
        /// as a path down the hierarchy.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (var go in s_All)
                if (go.activeInHierarchy && go.name == name && go.transform.m_Parent == null) return go;
            foreach (var go in s_All)
                if (go.activeInHierarchy && go.name == name) return go;
            return null;
        }
    }

    // A part attached to a GameObject.
    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);
        internal override string GetName() => m_GameObject != null ? m_GameObject.name : base.GetName();
        internal override void SetName(string value) { if (m_GameObject != null) m_GameObject.name = value; else base.SetName(value); }

        internal virtual void OnAttached() { }
        internal virtual void OnDetached() { }
        internal void DestroyComponent()
        {
            if (m_Destroyed || this is Transform) return;
            if (this is Behaviour b) { b.Deactivate(false); b.Destroyed(); }
            m_Destroyed = true;
            m_GameObject.m_Components.Remove(this);
            OnDetached();
        }

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public Component GetComponent(string type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public Component[] GetComponents(Type type) => m_GameObject.GetComponents(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public Component GetComponentInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentInChildren(t, includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> result) => m_GameObject.GetComponentsInChildren(false, result);
        public Component[] GetComponentsInChildren(Type t, bool includeInactive = false) => m_GameObject.GetComponentsInChildren(t, includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public Component GetComponentInParent(Type t, bool includeInactive = false) => m_GameObject.GetComponentInParent(t, includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);
    }
}
