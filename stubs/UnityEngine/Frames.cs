// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static partial class Time
    {
        internal static double s_time;
        internal static double s_unscaledTime;
        internal static double s_fixedTime;
        internal static float s_deltaTime = 0.02f;
        internal static float s_unscaledDeltaTime = 0.02f;
        internal static bool s_inFixed;

        public static float time => s_inFixed ? (float)s_fixedTime : (float)s_time;
        public static float deltaTime => s_inFixed ? fixedDeltaTime : s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
        /// <summary>Simulated: advances with the frames (unscaled), so runs are repeatable.</summary>
        public static float realtimeSinceStartup => (float)s_unscaledTime;
    }

    public partial class YieldInstruction { }

    public sealed partial class WaitForSeconds : YieldInstruction
    {
        public float m_Seconds;
        public WaitForSeconds(float seconds) { m_Seconds = seconds; }
    }

    public sealed partial class WaitForEndOfFrame : YieldInstruction { }

    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }

    public partial class AsyncOperation : YieldInstruction
    {
    }

    /// <summary>A running coroutine: a stack of enumerators and what it waits for.</summary>
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour m_owner;
        internal IEnumerator m_routine;
        internal readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        internal int m_resumeFrame;
        internal double m_resumeTime = double.NegativeInfinity;
        internal bool m_endOfFrame;
        internal CustomYieldInstruction m_custom;
        internal Coroutine m_waitFor;
        internal AsyncOperation m_async;

        internal bool Ready(bool endOfFramePhase)
        {
            if (m_done) return false;
            if (m_endOfFrame) return endOfFramePhase && Time.frameCount >= m_resumeFrame;
            if (endOfFramePhase) return false;
            if (Time.frameCount < m_resumeFrame) return false;
            // The 1e-6 slack lets float-summed frames count as arrived: fifty 0.02f frames sum to
            // about 0.99999998 s, which still meets a 1 s wait.
            if (Time.s_time + 1e-6 < m_resumeTime) return false;
            if (m_waitFor != null && !m_waitFor.m_done) return false;
            if (m_custom != null)
            {
                bool wait;
                try { wait = m_custom.keepWaiting; }
                catch (Exception e) { Debug.LogException(e); m_done = true; return false; }
                if (wait) return false;
            }
            return true;
        }

        /// <summary>Runs the routine until its next yield.</summary>
        internal void Advance()
        {
            m_endOfFrame = false;
            m_custom = null;
            m_waitFor = null;
            m_async = null;
            m_resumeTime = double.NegativeInfinity;
            while (!m_done)
            {
                if (m_stack.Count == 0) { m_done = true; return; }
                IEnumerator top = m_stack.Peek();
                bool moved;
                try
                {
                    moved = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    m_done = true;
                    return;
                }
                if (m_done) return;
                if (!moved)
                {
                    m_stack.Pop();
                    continue;
                }
                object y = top.Current;
                if (y is CustomYieldInstruction cy)
                {
                    m_custom = cy;
                    m_resumeFrame = Time.frameCount + 1;
                    return;
                }
                if (y is IEnumerator nested)
                {
                    m_stack.Push(nested);
                    continue;
                }
                m_resumeFrame = Time.frameCount + 1;
                switch (y)
                {
                    case WaitForSeconds ws:
                        m_resumeTime = Time.s_time + ws.m_Seconds;
                        break;
                    case WaitForEndOfFrame _:
                        m_endOfFrame = true;
                        m_resumeFrame = Frames.InStep ? Time.frameCount : Time.frameCount + 1;
                        break;
                    case Coroutine c:
                        m_waitFor = c;
                        break;
                    // Unity resumes only after the operation completes, but Ready never reads
                    // m_async, so this yield acts like yield return null and resumes on the next
                    // frame.
                    case AsyncOperation ao:
                        m_async = ao;
                        break;
                }
                return;
            }
        }
    }

    /// <summary>
    /// Stand-in-only frame driver: runs Start, FixedUpdate, Update, invokes, coroutines, LateUpdate, OnGUI and
    /// pending destroys, and advances Time.
    /// </summary>
    public static partial class Frames
    {
        sealed class Invoke
        {
            public MonoBehaviour owner;
            public string method;
            public double time;
            public float repeat;
            public bool cancelled;
        }

        sealed class PendingDestroy
        {
            public Object obj;
            public double time;
        }

        static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        static readonly HashSet<MonoBehaviour> s_behaviourSet = new HashSet<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_pendingStart = new List<MonoBehaviour>();
        static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        static readonly List<Invoke> s_invokes = new List<Invoke>();
        static readonly List<PendingDestroy> s_destroys = new List<PendingDestroy>();
        static double s_fixedAccumulator;

        /// <summary>True while Step runs.</summary>
        public static bool InStep { get; private set; }

        /// <summary>Exceptions thrown by callbacks (they are also logged, as the engine does).</summary>
        public static readonly List<Exception> Errors = new List<Exception>();

        /// <summary>Runs one frame of dt seconds.</summary>
        public static void Step(float dt = 0.02f)
        {
            if (InStep) throw new InvalidOperationException("Frames.Step called from inside a frame.");
            InStep = true;
            try
            {
                float scaled = dt * Time.timeScale;
                Time.frameCount++;
                Time.s_deltaTime = scaled;
                Time.s_unscaledDeltaTime = dt;
                Time.s_time += scaled;
                Time.s_unscaledTime += dt;
                Input.BeginFrame();

                RunStarts();

                s_fixedAccumulator += scaled;
                int n = 0;
                float fdt = Math.Max(1e-4f, Time.fixedDeltaTime);
                // Unity limits catch-up by Time.maximumDeltaTime, but this stub stops after 10
                // FixedUpdate calls and drops the leftover time: dt 0.5 with fixedDeltaTime 0.02
                // runs 10 calls (0.2 s) and discards the other 0.3 s.
                while (s_fixedAccumulator >= fdt - 1e-7 && n < 10)
                {
                    s_fixedAccumulator -= fdt;
                    Time.s_fixedTime += fdt;
                    Time.s_inFixed = true;
                    try { CallAll("FixedUpdate"); }
                    finally { Time.s_inFixed = false; }
                    n++;
                }
                if (n == 10) s_fixedAccumulator = 0;

                CallAll("Update");
                RunInvokes();
                RunCoroutines(false);
                CallAll("LateUpdate");
                CallAll("OnGUI");
                RunCoroutines(true);
                RunDestroys();
            }
            finally
            {
                Input.EndFrame();
                InStep = false;
            }
        }

        /// <summary>Runs several frames.</summary>
        public static void Run(int frames, float dt = 0.02f)
        {
            for (int i = 0; i < frames; i++) Step(dt);
        }

        private static readonly HashSet<GameObject> s_kept = new HashSet<GameObject>();

        /// <summary>Stand-in only: a root that outlives Reset with its children, as the game's loaded assets (its prefabs) outlive a world change.</summary>
        public static void KeepOverReset(GameObject root) => s_kept.Add(root);

        private static bool Kept(GameObject go)
        {
            Transform t = go.m_transform;
            while (t.m_parent != null) t = t.m_parent;
            return s_kept.Contains(t.m_gameObject);
        }

        /// <summary>Destroys every live GameObject (but those kept over it) and clears the loop's state (Time runs on, as Unity's).</summary>
        public static void Reset()
        {
            s_kept.RemoveWhere(go => go.m_destroyed);
            // Roots outside kept hierarchies are destroyed first, then a second pass goes over
            // every remaining object not under a kept root; afterwards s_all holds only kept
            // hierarchies.
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (!go.m_destroyed && go.m_transform.m_parent == null && !Kept(go))
                {
                    try { go.DestroyNow(); }
                    catch (Exception e) { Debug.LogException(e); }
                }
            }
            foreach (var go in GameObject.s_all.ToArray())
            {
                if (Kept(go)) continue;
                try { go.DestroyNow(); }
                catch (Exception e) { Debug.LogException(e); }
            }
            GameObject.s_all.RemoveAll(go => !Kept(go));
            s_behaviours.Clear();
            s_behaviourSet.Clear();
            s_pendingStart.Clear();
            s_coroutines.Clear();
            s_invokes.Clear();
            s_destroys.Clear();
            Errors.Clear();
            s_fixedAccumulator = 0;
            // Time and frameCount run on, as Unity's do over scene loads: statics keep valid timers.
            Time.s_deltaTime = Time.s_unscaledDeltaTime = 0.02f;
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Input.ResetAll();
            Camera.s_main = null;
            RenderTexture.active = null;
            InStep = false;
            ResetHook?.Invoke();
        }

        /// <summary>Other stand-ins may add their own static clean-up here.</summary>
        public static event Action ResetHook;

        internal static void RegisterBehaviour(MonoBehaviour mb)
        {
            if (s_behaviourSet.Add(mb)) s_behaviours.Add(mb);
        }

        internal static void UnregisterBehaviour(MonoBehaviour mb)
        {
            if (s_behaviourSet.Remove(mb)) s_behaviours.Remove(mb);
            s_pendingStart.Remove(mb);
        }

        internal static void QueueStart(MonoBehaviour mb)
        {
            if (!s_pendingStart.Contains(mb)) s_pendingStart.Add(mb);
        }

        static void RunStarts()
        {
            while (s_pendingStart.Count > 0)
            {
                // Start calls may queue more behaviours, and the loop runs those in the same
                // frame, while inactive or disabled ones are held in keep and requeued to wait for
                // a later frame.
                var batch = s_pendingStart.ToArray();
                s_pendingStart.Clear();
                var keep = new List<MonoBehaviour>();
                foreach (var mb in batch)
                {
                    if (mb.m_destroyed || mb.m_started) continue;
                    if (!mb.isActiveAndEnabled) { keep.Add(mb); continue; }
                    mb.m_started = true;
                    object r = Callbacks.Call(mb, "Start");
                    if (r is IEnumerator e && !mb.m_destroyed) StartCoroutine(mb, e);
                }
                if (s_pendingStart.Count == 0)
                {
                    s_pendingStart.AddRange(keep);
                    break;
                }
                s_pendingStart.AddRange(keep);
                if (keep.Count == s_pendingStart.Count) break;
            }
        }

        static void CallAll(string method)
        {
            foreach (var mb in s_behaviours.ToArray())
            {
                if (mb.m_destroyed || !mb.m_started || !mb.m_enabled || !mb.m_gameObject.activeInHierarchy) continue;
                if (Callbacks.Find(mb.GetType(), method) == null) continue;
                Callbacks.Call(mb, method);
            }
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (Object.IsNull(owner)) return null;
            if (!owner.m_gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var c = new Coroutine { m_owner = owner, m_routine = routine };
            c.m_stack.Push(routine);
            s_coroutines.Add(c);
            c.Advance();
            if (c.m_done) s_coroutines.Remove(c);
            return c;
        }

        static void RunCoroutines(bool endOfFrame)
        {
            foreach (var c in s_coroutines.ToArray())
            {
                if (c.m_done) continue;
                if (Object.IsNull(c.m_owner) || !c.m_owner.m_gameObject.activeInHierarchy) { c.m_done = true; continue; }
                if (c.Ready(endOfFrame)) c.Advance();
            }
            s_coroutines.RemoveAll(c => c.m_done);
        }

        internal static void StopCoroutinesOf(MonoBehaviour owner)
        {
            foreach (var x in s_coroutines)
            {
                if (ReferenceEquals(x.m_owner, owner)) x.m_done = true;
            }
            // Inside Step, stopped coroutines are only marked done, and the next RunCoroutines
            // pass removes them from the list.
            if (!InStep) s_coroutines.RemoveAll(x => x.m_done);
        }

        // ---- invokes ----

        internal static void AddInvoke(MonoBehaviour owner, string method, float time, float repeat)
        {
            s_invokes.Add(new Invoke { owner = owner, method = method, time = Time.s_time + Math.Max(0f, time), repeat = repeat });
        }

        internal static void CancelInvokesOf(MonoBehaviour owner, string method)
        {
            foreach (var i in s_invokes)
            {
                if (ReferenceEquals(i.owner, owner) && (method == null || i.method == method)) i.cancelled = true;
            }
            s_invokes.RemoveAll(i => i.cancelled);
        }

        static void RunInvokes()
        {
            foreach (var i in s_invokes.ToArray())
            {
                if (i.cancelled) continue;
                if (Object.IsNull(i.owner)) { i.cancelled = true; continue; }
                if (Time.s_time + 1e-7 < i.time) continue;
                // A repeating invoke fires at most once per frame and moves on by one period, so
                // with repeat 0.01 and 0.02 s frames it falls further behind each frame instead of
                // firing twice.
                if (i.repeat > 0f) i.time += i.repeat;
                else i.cancelled = true;
                // A due call on an inactive object is skipped rather than postponed: a one-shot is
                // already cancelled above, and a repeating one has already moved to its next time.
                if (!i.owner.m_gameObject.activeInHierarchy) continue;
                Callbacks.Call(i.owner, i.method);
            }
            s_invokes.RemoveAll(i => i.cancelled);
        }

        // ---- destroy ----

        internal static void ScheduleDestroy(Object obj, float t)
        {
            s_destroys.Add(new PendingDestroy { obj = obj, time = Time.s_time + Math.Max(0f, t) });
        }

        static void RunDestroys()
        {
            var due = s_destroys.FindAll(d => d.time <= Time.s_time + 1e-7);
            s_destroys.RemoveAll(d => d.time <= Time.s_time + 1e-7);
            foreach (var d in due)
            {
                if (Object.IsNull(d.obj)) continue;
                try { d.obj.DestroyNow(); }
                catch (Exception e) { Debug.LogException(e); }
            }
        }

        internal static void RecordError(Exception e)
        {
            lock (Errors) Errors.Add(e);
        }
    }
}
