// Stand-in for the Unity engine: Behaviour, MonoBehaviour (messages, coroutines, Invoke) and yield instructions.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    // A component that can be enabled; runs OnEnable/OnDisable as its effective state changes.
    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        [NonSerialized] internal bool m_Awoken, m_EnabledState, m_Started;

        public bool enabled
        {
            get => m_Enabled;
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy) return;
                if (value) Activate(); else Deactivate(false);
            }
        }
        public bool isActiveAndEnabled => !m_Destroyed && m_EnabledState;

        internal void Activate()
        {
            if (m_Destroyed) return;
            if (!m_Awoken)
            {
                m_Awoken = true;
                Call(Messages.Get(GetType()).Awake);
                if (m_Destroyed || !m_GameObject.activeInHierarchy) return;
            }
            if (m_Enabled && !m_EnabledState)
            {
                m_EnabledState = true;
                Call(Messages.Get(GetType()).OnEnable);
            }
        }
        internal void Deactivate(bool objectInactive)
        {
            if (m_EnabledState)
            {
                m_EnabledState = false;
                Call(Messages.Get(GetType()).OnDisable);
            }
            if (objectInactive && this is MonoBehaviour mb) mb.StopAllCoroutines();
        }
        internal void Destroyed()
        {
            if (m_Awoken) Call(Messages.Get(GetType()).OnDestroy);
            if (this is MonoBehaviour mb) { mb.StopAllCoroutines(); mb.CancelInvoke(); }
            Host.s_Behaviours.Remove(this);
        }
        internal object Call(MethodInfo m)
        {
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); return null; }
        }

        // Unity messages of a type, found once by reflection (any access level).
        internal sealed class Messages
        {
            public MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy;
            public int Order;
            static readonly Dictionary<Type, Messages> s_Cache = new Dictionary<Type, Messages>();

            public static Messages Get(Type type)
            {
                lock (s_Cache)
                {
                    if (s_Cache.TryGetValue(type, out var m)) return m;
                    m = new Messages
                    {
                        Awake = Find(type, "Awake"), OnEnable = Find(type, "OnEnable"), Start = Find(type, "Start"),
                        Update = Find(type, "Update"), LateUpdate = Find(type, "LateUpdate"), FixedUpdate = Find(type, "FixedUpdate"),
                        OnDisable = Find(type, "OnDisable"), OnDestroy = Find(type, "OnDestroy"),
                        Order = type.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0,
                    };
                    return s_Cache[type] = m;
                }
            }
            static MethodInfo Find(Type type, string name)
            {
                for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Object); t = t.BaseType)
                {
                    var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                    if (m != null) return m;
                }
                return null;
            }
        }
    }

    // Script base: coroutines and delayed calls; the host runs Start/Update/LateUpdate.
    public partial class MonoBehaviour : Behaviour
    {
        [NonSerialized] internal List<Coroutine> m_Coroutines;

        internal override void OnAttached() => Host.s_Behaviours.Add(this);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_Destroyed || m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            (m_Coroutines ??= new List<Coroutine>()).Add(c);
            Host.s_Coroutines.Add(c);
            c.Resume(false);
            return c;
        }
        public Coroutine StartCoroutine(string methodName) => StartCoroutine(methodName, null);
        public Coroutine StartCoroutine(string methodName, object value) => StartCoroutine((IEnumerator)CallByName(methodName, value));
        public void StopAllCoroutines()
        {
            if (m_Coroutines == null) return;
            foreach (var c in m_Coroutines.ToArray()) c.Stop();
        }

        public void Invoke(string methodName, float time) => Host.AddInvoke(this, methodName, time, -1f);
        public void InvokeRepeating(string methodName, float time, float repeatRate) => Host.AddInvoke(this, methodName, time, repeatRate);
        public void CancelInvoke() => Host.s_Invokes.RemoveAll(i => i.Owner == this);
        public void CancelInvoke(string methodName) => Host.s_Invokes.RemoveAll(i => i.Owner == this && i.Method == methodName);
        public bool IsInvoking() => Host.s_Invokes.Exists(i => i.Owner == this);
        public bool IsInvoking(string methodName) => Host.s_Invokes.Exists(i => i.Owner == this && i.Method == methodName);

        internal object CallByName(string methodName, object value)
        {
            for (var t = GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.Name != methodName) continue;
                    var ps = m.GetParameters();
                    if (ps.Length > 1) continue;
                    try { return m.Invoke(this, ps.Length == 0 ? null : new[] { value }); }
                    catch (TargetInvocationException e) { Host.Report(e.InnerException ?? e); return null; }
                }
            return null;
        }
    }

    // Base of the objects a coroutine may yield.
    public partial class YieldInstruction { }

    // A running coroutine: a stack of iterators and what it waits for.
    public sealed partial class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_Owner;
        internal readonly IEnumerator m_Root;
        readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
        internal bool m_Done, m_EndOfFrame;
        int m_ResumeFrame;
        float m_ResumeTime = float.MinValue;
        Coroutine m_WaitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { m_Owner = owner; m_Root = routine; m_Stack.Push(routine); }

        internal void Stop()
        {
            m_Done = true;
            m_Owner.m_Coroutines?.Remove(this);
        }

        internal void Resume(bool endOfFrame)
        {
            if (m_Done) return;
            if (m_Owner == null) { Stop(); return; }
            if (endOfFrame != m_EndOfFrame || Time.frameCount < m_ResumeFrame || Time.time < m_ResumeTime) return;
            if (m_WaitFor != null && !m_WaitFor.m_Done) return;
            m_WaitFor = null;
            m_EndOfFrame = false;
            m_ResumeTime = float.MinValue;
            while (true)
            {
                var top = m_Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Host.Report(e); Stop(); return; }
                if (m_Done) return;
                if (!more)
                {
                    m_Stack.Pop();
                    if (m_Stack.Count == 0) { Stop(); return; }
                    continue;
                }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        m_ResumeTime = Time.time + w.m_Seconds;
                        m_ResumeFrame = Time.frameCount + 1;
                        return;
                    case WaitForEndOfFrame _:
                        m_EndOfFrame = true;
                        m_ResumeFrame = Host.InFrame ? Time.frameCount : Time.frameCount + 1;
                        return;
                    case Coroutine c:
                        m_WaitFor = c;
                        if (c.m_Done) continue;
                        return;
                    case IEnumerator nested:
                        m_Stack.Push(nested);
                        continue;
                    // Anything else, null included, resumes on the next frame. A
                    // WaitForFixedUpdate also lands here, so in this stub it waits one frame,
                    // unlike Unity, which resumes it after the next FixedUpdate.
                    default:
                        m_ResumeFrame = Time.frameCount + 1;
                        return;
                }
            }
        }
    }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        internal float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public sealed partial class WaitForFixedUpdate : YieldInstruction { }

    // A yield instruction that waits while keepWaiting is true.
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float m_WaitUntil = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (m_WaitUntil < 0f) m_WaitUntil = Time.realtimeSinceStartup + waitTime;
                bool wait = Time.realtimeSinceStartup < m_WaitUntil;
                if (!wait) m_WaitUntil = -1f;
                return wait;
            }
        }
        public override void Reset() { m_WaitUntil = -1f; }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitUntil(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => !m_Predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        readonly Func<bool> m_Predicate;
        public WaitWhile(Func<bool> predicate) { m_Predicate = predicate; }
        public override bool keepWaiting => m_Predicate();
    }
}
