// Stand-in for Unity's engine (UnityEngine): the player loop, time, log, screen, cursor and system info.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 1f / 60f;
        /// <summary>
        /// Returns the frame delta here, so it always equals Time.deltaTime, which is 1/60 when
        /// stepped by the host, whereas Unity keeps a separate settable fixed timestep.
        /// </summary>
        public static float fixedDeltaTime => deltaTime;
    }

    public static class Debug
    {
        public static void Log(object m) => Frame.Print("Message", "Unity", m);
        public static void LogWarning(object m) => Frame.Print("Warning", "Unity", m);
        public static void LogError(object m) => Frame.Print("Error", "Unity", m);
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 here, unlike Unity, which reports the real window size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        /// <summary>
        /// Starts Locked and hidden here, whereas Unity starts with None and a visible cursor.
        /// </summary>
        public static CursorLockMode lockState = CursorLockMode.Locked;
        public static bool visible;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Always true here, whereas Unity's answer depends on the platform and graphics device.
        /// </summary>
        public static bool supportsAsyncGPUReadback => true;
    }

    // The player loop: messages by name, lifecycle, coroutines, deferred destroys.
    internal static class Frame
    {
        internal static readonly List<MonoBehaviour> behaviours = new();
        internal static readonly List<Object> pendingDestroy = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        internal static Action<string, string, object> log = (t, s, m) => Console.WriteLine($"[{t,-7}:{s,15}] {m}");

        internal static void Print(string level, string source, object m) => log(level, source, m);

        static void Send(MonoBehaviour mb, string message)
        {
            var key = (mb.GetType(), message);
            if (!messages.TryGetValue(key, out var m))
            {
                for (var t = mb.GetType(); m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[key] = m;
            }
            if (m == null) return;
            try { m.Invoke(mb, null); }
            catch (TargetInvocationException e) { Print("Error", "Unity", e.InnerException); }
        }

        internal static void Wake(MonoBehaviour mb)
        {
            if (mb.awoken) return;
            mb.awoken = true;
            Send(mb, "Awake");
        }

        internal static void WakeTree(GameObject go)
        {
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(false)) Wake(mb);
        }

        internal static void Unwake(MonoBehaviour mb)
        {
            behaviours.Remove(mb);
            mb.coroutines.Clear();
            if (mb.awoken) Send(mb, "OnDestroy");
        }

        internal static void StepCoroutine(MonoBehaviour mb, Coroutine co)
        {
            if (co.waitUntil > Time.time) return;
            bool more;
            try { more = co.routine.MoveNext(); }
            catch (Exception e) { Print("Error", "Unity", e); more = false; }
            if (!more) { mb.coroutines.Remove(co); return; }
            // Any yielded value other than WaitForSeconds resumes on the next frame here,
            // including a yielded coroutine, which Unity would wait on until it finishes.
            co.waitUntil = co.routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0f;
        }

        static IEnumerable<MonoBehaviour> Live() => behaviours.ToList().Where(b => !b.destroyed && b.isActiveAndEnabled)
            .OrderBy(Order);
        static readonly Dictionary<Type, int> orders = new();
        static int Order(MonoBehaviour b)
        {
            if (!orders.TryGetValue(b.GetType(), out int o))
                orders[b.GetType()] = o = b.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }
        static IEnumerable<MonoBehaviour> Started() => Live().Where(b => b.started);

        internal static void Step(float dt)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            foreach (var mb in Live()) if (!mb.started) { mb.started = true; Send(mb, "Start"); }
            // FixedUpdate runs exactly once per frame here, whereas Unity runs it zero or more
            // times per frame to keep pace with its fixed timestep.
            foreach (var mb in Started()) Send(mb, "FixedUpdate");
            foreach (var mb in Started()) Send(mb, "Update");
            foreach (var mb in Started()) foreach (var co in mb.coroutines.ToList()) StepCoroutine(mb, co);
            foreach (var mb in Started()) Send(mb, "LateUpdate");
            Rendering.RenderPipelineManager.RenderCameras();
            GUI.BeginFrame();
            foreach (var mb in Started()) Send(mb, "OnGUI");
            GUI.EndFrame();
            foreach (var o in pendingDestroy.ToList()) o.DoDestroy();
            pendingDestroy.Clear();
        }
    }
}
