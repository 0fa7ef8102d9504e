// Stand-in for the Unity engine: the frame driver (Host, not Unity API), Time, Input, KeyCode, Screen.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    // NOT Unity API: the entry the hosts (example, tests) call to run frames and press keys.
    public static partial class Host
    {
        internal static readonly List<Behaviour> s_Behaviours = new List<Behaviour>();
        internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> s_Invokes = new List<PendingInvoke>();
        static readonly List<KeyValuePair<float, Action>> s_Scheduled = new List<KeyValuePair<float, Action>>();
        internal static readonly HashSet<KeyCode> s_Keys = new HashSet<KeyCode>(), s_Down = new HashSet<KeyCode>(), s_Up = new HashSet<KeyCode>();

        // Exceptions thrown by Unity messages, coroutines and Invoke calls (Unity logs them and goes on).
        public static readonly List<Exception> Errors = new List<Exception>();
        public static bool InFrame { get; private set; }

        internal sealed class PendingInvoke { public MonoBehaviour Owner; public string Method; public double Due; public float Repeat; }

        // Destroys every root object that was not kept with DontDestroyOnLoad, as loading another scene does.
        public static void UnloadScene()
        {
            foreach (var go in GameObject.s_All.ToArray())
                if (!go.m_Destroyed && go.transform.parent == null && !Object.s_Kept.Contains(go)) Object.Destroy(go);
        }

        // One frame: advance Time, Start, Update, Invoke/coroutines, LateUpdate, Canvas.willRenderCanvases, end-of-frame coroutines.
        public static void RunFrame(float deltaTime)
        {
            InFrame = true;
            try
            {
                Time.Advance(deltaTime);
                var list = s_Behaviours.ToArray();
                Array.Sort(list, (a, b) =>
                {
                    int c = Behaviour.Messages.Get(a.GetType()).Order.CompareTo(Behaviour.Messages.Get(b.GetType()).Order);
                    return c != 0 ? c : a.m_InstanceID.CompareTo(b.m_InstanceID);
                });
                foreach (var b in list)
                    if (b.m_EnabledState && !b.m_Started && !b.m_Destroyed)
                    {
                        b.m_Started = true;
                        if (b.Call(Behaviour.Messages.Get(b.GetType()).Start) is System.Collections.IEnumerator routine && b is MonoBehaviour mb)
                            mb.StartCoroutine(routine);
                    }
                foreach (var b in list)
                {
                    var m = Behaviour.Messages.Get(b.GetType()).Update;
                    if (m != null && b.m_EnabledState && b.m_Started && !b.m_Destroyed) b.Call(m);
                }
                foreach (var invoke in s_Invokes.ToArray())
                {
                    if (invoke.Due > Time.timeAsDouble || !s_Invokes.Contains(invoke)) continue;
                    if (invoke.Owner == null || invoke.Repeat <= 0f) s_Invokes.Remove(invoke); else invoke.Due += invoke.Repeat;
                    if (invoke.Owner != null) invoke.Owner.CallByName(invoke.Method, null);
                }
                foreach (var scheduled in s_Scheduled.ToArray())
                    if (scheduled.Key <= Time.time) { s_Scheduled.Remove(scheduled); scheduled.Value(); }
                StepCoroutines(false);
                foreach (var b in list)
                {
                    var m = Behaviour.Messages.Get(b.GetType()).LateUpdate;
                    if (m != null && b.m_EnabledState && b.m_Started && !b.m_Destroyed) b.Call(m);
                }
                Canvas.SendWillRenderCanvases();
                StepCoroutines(true);
            }
            finally
            {
                s_Down.Clear();
                s_Up.Clear();
                InFrame = false;
            }
        }

        static void StepCoroutines(bool endOfFrame)
        {
            foreach (var c in s_Coroutines.ToArray()) c.Resume(endOfFrame);
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // Holds a key down or lets it go; GetKeyDown/GetKeyUp report the change until the end of the next frame.
        public static void SetKey(KeyCode key, bool down)
        {
            if (down ? s_Keys.Add(key) : s_Keys.Remove(key)) (down ? s_Down : s_Up).Add(key);
        }

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
            => s_Invokes.Add(new PendingInvoke { Owner = owner, Method = method, Due = Time.timeAsDouble + time, Repeat = repeat });
        internal static void Schedule(float time, Action action) => s_Scheduled.Add(new KeyValuePair<float, Action>(time, action));
        internal static void Report(Exception e)
        {
            Errors.Add(e);
            Debug.LogException(e);
        }
    }

    // Frame time, advanced only by Host.RunFrame.
    public static partial class Time
    {
        static double s_Time, s_UnscaledTime;
        public static float time => (float)s_Time;
        public static double timeAsDouble => s_Time;
        public static float unscaledTime => (float)s_UnscaledTime;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }
        /// <summary>
        /// This stub gives the sum of the deltas passed to RunFrame, unlike Unity, which reports
        /// real elapsed wall-clock time.
        /// </summary>
        public static float realtimeSinceStartup => unscaledTime;

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            // No upper limit is applied to the step here, unlike Unity, where
            // Time.maximumDeltaTime caps deltaTime.
            deltaTime = dt * timeScale;
            s_Time += deltaTime;
        }
    }

    // Keys as set by the host (nothing pressed otherwise).
    public static partial class Input
    {
        public static bool GetKey(KeyCode key) => Host.s_Keys.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Host.s_Down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => Host.s_Up.Contains(key);
        public static bool GetKey(string name) => TryKey(name, out var k) && GetKey(k);
        public static bool GetKeyDown(string name) => TryKey(name, out var k) && GetKeyDown(k);
        public static bool GetKeyUp(string name) => TryKey(name, out var k) && GetKeyUp(k);
        /// <summary>
        /// Names are matched against KeyCode member names, ignoring case and spaces, and an unknown
        /// name gives false, unlike Unity, which uses its own key names and throws an
        /// ArgumentException for an unknown one.
        /// </summary>
        static bool TryKey(string name, out KeyCode key) => Enum.TryParse(name?.Replace(" ", ""), true, out key);
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Quote = 39, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47, Semicolon = 59, Equals = 61,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide, KeypadMultiply, KeypadMinus, KeypadPlus, KeypadEnter, KeypadEquals,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        CapsLock = 301, ScrollLock, RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, RightCommand, LeftCommand,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6, Delete = 127,
    }

    // A fixed 1920x1080 screen.
    public static partial class Screen
    {
        public static int width => 1920;
        public static int height => 1080;
    }

}
