// Stand-in for the Unity engine (not Unity itself): the player loop that the engine runs, with
// Time and Application. EngineLoop is the stand-in's own entry point for a host program or test.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    /// <summary>
    /// Each frame: the microphones are filled, work posted to the main thread runs, Start runs
    /// before a behaviour's first Update, Update runs, then coroutines are resumed.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();
        static FrameContext context = new FrameContext();
        static readonly Stopwatch clock = Stopwatch.StartNew();
        const int FrameMilliseconds = 10;

        /// <summary>
        /// A GameObject outside the running scene, for use as a prefab.
        /// </summary>
        public static GameObject CreatePrefab(string name)
        {
            return new GameObject(name, false);
        }

        /// <summary>
        /// Runs an action on the main thread at the next frame, from any thread.
        /// </summary>
        public static void Post(Action action)
        {
            context.Post(_ => action(), null);
        }

        /// <summary>
        /// Runs frames until the condition holds or the timeout passes; returns the condition.
        /// </summary>
        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(context);
            Application.isPlaying = true;
            var timeout = Stopwatch.StartNew();
            try
            {
                while (!condition() && timeout.Elapsed.TotalSeconds < timeoutSeconds)
                {
                    Frame();
                }
                return condition();
            }
            finally
            {
                Application.isPlaying = false;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        /// <summary>
        /// OnApplicationQuit for every behaviour, then the scene, its coroutines, recordings and
        /// posted work are dropped and the clock starts again from zero.
        /// </summary>
        public static void End()
        {
            foreach (MonoBehaviour behaviour in Behaviours())
            {
                Call(behaviour, "OnApplicationQuit");
            }
            foreach (GameObject root in roots.ToList())
            {
                Object.Destroy(root);
            }
            coroutines.Clear();
            Microphone.EndAll();
            context = new FrameContext();
            clock.Restart();
            Time.time = 0f;
            Time.deltaTime = 0f;
        }

        static void Frame()
        {
            float now = (float)clock.Elapsed.TotalSeconds;
            Time.deltaTime = now - Time.time;
            Time.time = now;
            Microphone.Fill();
            context.RunPosted();
            foreach (MonoBehaviour behaviour in Behaviours().Where(b => !b.started))
            {
                behaviour.started = true;
                Call(behaviour, "Start");
            }
            foreach (MonoBehaviour behaviour in Behaviours().Where(b => b.started))
            {
                Call(behaviour, "Update");
            }
            foreach (Coroutine coroutine in coroutines.ToList())
            {
                if (!coroutine.done && Time.time >= coroutine.wakeTime)
                {
                    coroutine.Step();
                }
            }
            coroutines.RemoveAll(c => c.done);
            int spare = FrameMilliseconds - (int)((clock.Elapsed.TotalSeconds - now) * 1000);
            Thread.Sleep(Math.Max(spare, 1));
        }

        static List<MonoBehaviour> Behaviours()
        {
            return roots.ToList().SelectMany(r => r.SelfAndDescendants()).SelectMany(g => g.components.ToList()).OfType<MonoBehaviour>().ToList();
        }

        internal static bool InScene(GameObject go)
        {
            Transform root = go.transform;
            while (root.parent != null)
            {
                root = root.parent;
            }
            return !go.destroyed && roots.Contains(root.gameObject);
        }

        internal static void Detach(GameObject go)
        {
            roots.Remove(go);
            go.transform.parent?.children.Remove(go.transform);
            go.transform.parent = null;
        }

        internal static void StopCoroutines(Component owner)
        {
            foreach (Coroutine coroutine in coroutines.Where(c => c.owner == (object)owner))
            {
                coroutine.done = true;
            }
        }

        /// <summary>
        /// Calls a message method such as Awake or Update, public or not, if the behaviour has it.
        /// An exception is logged and the loop goes on, as in Unity.
        /// </summary>
        internal static void Call(MonoBehaviour behaviour, string message)
        {
            if (behaviour.destroyed)
            {
                return;
            }
            var key = (behaviour.GetType(), message);
            if (!methods.TryGetValue(key, out MethodInfo method))
            {
                for (Type type = key.Item1; method == null && type != null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                methods[key] = method;
            }
            try
            {
                method?.Invoke(behaviour, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }

        /// <summary>
        /// The main thread's SynchronizationContext: what is posted runs once per frame, so awaits
        /// in the scripts resume on the main thread, as with Unity's own context.
        /// </summary>
        sealed class FrameContext : SynchronizationContext
        {
            readonly ConcurrentQueue<(SendOrPostCallback, object)> posted = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                posted.Enqueue((callback, state));
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }

            internal void RunPosted()
            {
                for (int count = posted.Count; count > 0 && posted.TryDequeue(out var work); count--)
                {
                    try
                    {
                        work.Item1(work.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    public static class Time
    {
        /// <summary>
        /// Seconds since the loop started, read at the start of the frame.
        /// </summary>
        public static float time { get; internal set; }

        public static float deltaTime { get; internal set; }
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public static class Application
    {
        public delegate void LogCallback(string condition, string stackTrace, LogType type);

        public static event LogCallback logMessageReceived;

        /// <summary>
        /// True while the frame loop runs.
        /// </summary>
        public static bool isPlaying { get; internal set; }

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }
}
