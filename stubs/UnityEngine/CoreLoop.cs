// Stand-in for the Unity engine: MonoBehaviour messages and coroutines, Time, and the frame loop the host drives (EngineHost).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Constructing a MonoBehaviour registers it with EngineHost, and each Step runs one frame in a
    /// fixed order. Time advances, unstarted active behaviours get Start, and FixedUpdate and
    /// physics catch up to Time.time. Then come Update, coroutines, LateUpdate, camera rendering,
    /// queued GUI events plus one Repaint, due destroys and the release of pulsed keys. Messages
    /// are looked up by reflection and cached per type and name, and an exception in one is logged
    /// without stopping the frame.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)] public sealed class DefaultExecutionOrder : Attribute { public int order; public DefaultExecutionOrder(int order) { this.order = order; } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal int order;

        public MonoBehaviour() { order = GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0; EngineHost.behaviours.Add(this); EngineHost.orderDirty = true; }

        internal void EnsureAwake() { if (awoken) return; awoken = true; Message("Awake"); }

        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(mi => mi.Name == name && mi.GetParameters().Length <= 1 && !mi.IsGenericMethodDefinition);
            return methods[(type, name)] = m;
        }
        internal bool HasMessage(string name) => Find(GetType(), name) != null;

        // Calls a message; an exception is logged and the engine goes on.
        internal bool Message(string name, object arg = null)
        {
            var m = Find(GetType(), name);
            if (m == null) return false;
            try
            {
                var r = m.Invoke(this, m.GetParameters().Length == 1 ? new[] { arg } : null);
                // Any message that returns an IEnumerator is run as a coroutine here, Update
                // included, whereas Unity does this only for Start and certain event messages.
                if (r is IEnumerator e && !destroyed) StartCoroutine(e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex, this); }
            catch (Exception ex) { Debug.LogException(ex, this); }
            return true;
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (destroyed || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineHost.coroutines.Add(c);
            c.Advance();
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }
        public void StopAllCoroutines() { foreach (var c in EngineHost.coroutines) if (c.owner == this) c.done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal float m_Seconds; public WaitForSeconds(float seconds) { m_Seconds = seconds; } }
    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        float until = -1f;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (until < 0f) until = Time.realtimeSinceStartup + waitTime;
                if (Time.realtimeSinceStartup < until) return true;
                until = -1f;
                return false;
            }
        }
    }
    public sealed class WaitUntil : CustomYieldInstruction { readonly Func<bool> p; public WaitUntil(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => !p(); }
    public sealed class WaitWhile : CustomYieldInstruction { readonly Func<bool> p; public WaitWhile(Func<bool> predicate) { p = predicate; } public override bool keepWaiting => p(); }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        internal readonly List<IEnumerator> stack = new List<IEnumerator>();
        internal object wait;
        internal float readyAt;
        internal int steppedFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Add(routine); }

        internal bool Ready()
        {
            if (done || steppedFrame == Time.frameCount) return false;
            switch (wait)
            {
                case WaitForSeconds _: return Time.time >= readyAt;
                case Coroutine c: return c.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal void Advance()
        {
            steppedFrame = Time.frameCount;
            while (!done)
            {
                if (owner.destroyed) { done = true; return; }
                var top = stack[stack.Count - 1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex, owner); done = true; return; }
                if (done) return;
                if (!moved)
                {
                    stack.RemoveAt(stack.Count - 1);
                    if (stack.Count == 0) { done = true; return; }
                    continue;
                }
                var cur = top.Current;
                if (cur is IEnumerator inner && !(cur is CustomYieldInstruction ci && !ci.keepWaiting)) { stack.Add(inner); continue; }
                wait = cur;
                if (cur is WaitForSeconds ws) readyAt = Time.time + ws.m_Seconds;
                return;
            }
        }
    }

    public static class Time
    {
        internal static bool inFixed;
        static float dt, fixedDt = 0.02f, scale = 1f;
        public static float time { get; internal set; }
        public static float deltaTime => inFixed ? fixedDt : dt;
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get => fixedDt; set => fixedDt = Math.Max(0.0001f, value); }
        /// <summary>
        /// Only the lower bound is enforced here, while Unity also rejects a scale above 100.
        /// </summary>
        public static float timeScale { get => scale; set => scale = Math.Max(0f, value); }
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
        public static float realtimeSinceStartup => (float)realtimeSinceStartupAsDouble;
        internal static void Advance(float step)
        {
            frameCount++;
            unscaledDeltaTime = step;
            dt = step * scale;
            unscaledTime += step;
            time += dt;
            realtimeSinceStartupAsDouble += step;
        }
        internal static void Reset() { time = unscaledTime = unscaledDeltaTime = fixedTime = dt = 0f; frameCount = 0; realtimeSinceStartupAsDouble = 0; scale = 1f; fixedDt = 0.02f; inFixed = false; }
    }

    // The host's side of the engine: it runs frames and feeds GUI events.
    public static class EngineHost
    {
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static bool orderDirty;
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, float at)> pendingDestroy = new List<(Object, float)>();
        static readonly List<Event> queuedEvents = new List<Event>();
        public static readonly List<string> OpenedUrls = new List<string>();

        public static void SetRoot(string folder) => Application.SetRoot(folder);

        public static void QueueEvent(Event e) => queuedEvents.Add(e);
        public static void Click(Vector2 guiPoint)
        {
            Input.SetMousePosition(new Vector3(guiPoint.x, Screen.height - guiPoint.y, 0f));
            QueueEvent(new Event { type = EventType.MouseDown, mousePosition = guiPoint, button = 0 });
            QueueEvent(new Event { type = EventType.MouseUp, mousePosition = guiPoint, button = 0 });
        }
        public static void TypeKey(KeyCode key, char character = '\0')
        {
            Input.Pulse(key);
            QueueEvent(new Event { type = EventType.KeyDown, keyCode = key, character = character, mousePosition = Input.GuiMouse });
        }

        public static void RunFrames(int n, float dt = 1f / 60f) { for (int i = 0; i < n; i++) Step(dt); }

        public static void Step(float dt = 1f / 60f)
        {
            Time.Advance(dt);
            Input.BeginFrame();
            foreach (var mb in Sorted()) if (!mb.started && mb.isActiveAndEnabled) { mb.started = true; mb.Message("Start"); }
            // Catch-up has no cap here, so one long dt runs every due FixedUpdate, whereas Unity
            // limits this by Time.maximumDeltaTime.
            while (Time.fixedTime + Time.fixedDeltaTime <= Time.time)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.inFixed = true;
                try { Call("FixedUpdate"); Physics.Simulate(Time.fixedDeltaTime); } finally { Time.inFixed = false; }
            }
            Call("Update");
            RunCoroutines();
            Call("LateUpdate");
            Camera.RenderAll();
            var events = queuedEvents.ToList();
            queuedEvents.Clear();
            events.Add(new Event { type = EventType.Repaint, mousePosition = Input.GuiMouse });
            var drawing = Sorted().Where(mb => mb.HasMessage("OnGUI")).ToList();
            foreach (var e in events) GUI.Dispatch(e, drawing);
            // Delayed destroys run after GUI dispatch here, so the object still draws this frame,
            // whereas Unity destroys such objects before rendering.
            var due = pendingDestroy.Where(p => p.at <= Time.time).ToList();
            pendingDestroy.RemoveAll(p => p.at <= Time.time);
            foreach (var p in due) Object.DestroyImmediate(p.obj);
            Input.EndFrame();
        }

        public static void Reset()
        {
            foreach (var go in Object.live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.DestroyImmediate(go);
            foreach (var o in Object.live.ToList()) Object.DestroyImmediate(o);
            behaviours.Clear(); coroutines.Clear(); pendingDestroy.Clear(); queuedEvents.Clear(); OpenedUrls.Clear();
            Time.Reset();
            Physics.Reset();
            Input.Reset();
            GUI.Reset();
            Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
            SceneManagement.SceneManager.Reset();
        }

        static List<MonoBehaviour> sorted = new List<MonoBehaviour>();
        static List<MonoBehaviour> Sorted()
        {
            if (orderDirty)
            {
                behaviours.RemoveAll(b => b.destroyed);
                sorted = behaviours.OrderBy(b => b.order).ToList();
                orderDirty = false;
            }
            return sorted.ToList();
        }

        static void Call(string message)
        {
            foreach (var mb in Sorted())
                if (mb.started && mb.isActiveAndEnabled) mb.Message(message);
        }

        static void RunCoroutines()
        {
            foreach (var c in coroutines.ToList())
                if (c.Ready()) c.Advance();
            coroutines.RemoveAll(c => c.done);
        }
    }
}
