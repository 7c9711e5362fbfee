// Stand-in for Unity's player loop on one main thread: the frame loop (PlayerLoop.Run/Post, stand-in only),
// its SynchronizationContext, Start/Update/LateUpdate, Invoke, coroutines and their yield instructions,
// and Time.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class PlayerLoop
    {
        private class Invocation
        {
            public MonoBehaviour target;
            public string method;
            public float time;
            public float repeat;
            public Action action;
        }

        private static readonly ConcurrentQueue<Action> posted = new ConcurrentQueue<Action>();
        private static readonly List<Component> behaviours = new List<Component>();
        private static List<Component> ordered;
        private static readonly List<Component> startQueue = new List<Component>();
        private static readonly List<Invocation> invokes = new List<Invocation>();
        private static readonly List<Coroutine> coroutines = new List<Coroutine>();
        private static bool initialised;
        private static int mainThreadId;
        private static volatile bool quitRequested;

        internal static bool IsRunning { get; private set; }

        // Installs the main thread's SynchronizationContext and runs [RuntimeInitializeOnLoadMethod] methods once.
        internal static void EnsureInit()
        {
            if (initialised)
            {
                return;
            }
            initialised = true;
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            Time.Start();
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry == null)
            {
                return;
            }
            // Only the entry assembly's types are scanned here, and no load type from the
            // attribute is consulted, so every parameterless static method carrying it runs at
            // this point in reflection order. Unity scans the game's assemblies and orders these
            // calls by RuntimeInitializeLoadType.
            foreach (Type t in entry.GetTypes())
            {
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                {
                    if (m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>() != null && m.GetParameters().Length == 0)
                    {
                        Guard(() => m.Invoke(null, null));
                    }
                }
            }
        }

        // Queues work to run on the main thread next frame; safe from any thread.
        public static void Post(Action a)
        {
            posted.Enqueue(a);
        }

        internal static void RequestQuit()
        {
            quitRequested = true;
        }

        // Runs frames on the calling thread until Application.Quit(); then sends OnApplicationQuit and tears the scene down.
        public static void Run()
        {
            EnsureInit();
            SynchronizationContext.SetSynchronizationContext(SynchronizationContext.Current as MainThreadContext ?? new MainThreadContext());
            mainThreadId = Thread.CurrentThread.ManagedThreadId;
            IsRunning = true;
            Application.isPlaying = true;
            Stopwatch clock = new Stopwatch();
            while (!quitRequested)
            {
                clock.Restart();
                Frame();
                int rest = 16 - (int)clock.ElapsedMilliseconds;
                if (rest > 0 && !quitRequested)
                {
                    Thread.Sleep(rest);
                }
            }
            foreach (Component c in Behaviours().ToArray())
            {
                if (!c.destroyed && c.go.activeInHierarchy)
                {
                    Life.Call(c, "OnApplicationQuit");
                }
            }
            Guard(PlayerPrefs.SaveIfLoaded);
            foreach (GameObject g in Registry.gameObjects.Where(g => g.transform.parent == null).ToArray())
            {
                Guard(() => Object.DestroyImmediate(g));
            }
            Application.isPlaying = false;
            IsRunning = false;
        }

        private static void Frame()
        {
            Time.BeginFrame();
            Guard(() => Device.Tick());
            RunStarts();
            foreach (Component c in Behaviours().ToArray())
            {
                if (c.started && c.enableCalled && !c.destroyed)
                {
                    Life.Call(c, "Update");
                }
            }
            RunInvokes();
            StepCoroutines();
            int count = posted.Count;
            Action a;
            for (int i = 0; i < count && posted.TryDequeue(out a); i++)
            {
                Guard(a);
            }
            foreach (Component c in Behaviours().ToArray())
            {
                if (c.started && c.enableCalled && !c.destroyed)
                {
                    Life.Call(c, "LateUpdate");
                }
            }
            Registry.FlushDestroyed();
        }

        private static void Guard(Action a)
        {
            try
            {
                a();
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        internal static bool IsMainThread { get { return Thread.CurrentThread.ManagedThreadId == mainThreadId; } }

        // Behaviours that have been awoken, by execution order then creation.
        private static List<Component> Behaviours()
        {
            if (ordered == null)
            {
                ordered = behaviours.OrderBy(Life.Order).ToList();
            }
            return ordered;
        }

        internal static void RegisterBehaviour(Component c)
        {
            if (c is MonoBehaviour)
            {
                behaviours.Add(c);
                ordered = null;
            }
        }

        internal static void ForgetBehaviour(Component c)
        {
            // Compared by reference: a destroyed object equals every other destroyed one, as in Unity.
            if (behaviours.RemoveAll(x => ReferenceEquals(x, c)) > 0)
            {
                ordered = null;
            }
            startQueue.RemoveAll(x => ReferenceEquals(x, c));
            invokes.RemoveAll(i => ReferenceEquals(i.target, c));
            coroutines.RemoveAll(r => ReferenceEquals(r.owner, c));
        }

        internal static void QueueStart(Component c)
        {
            if (!c.inStartQueue && c is MonoBehaviour)
            {
                c.inStartQueue = true;
                startQueue.Add(c);
            }
        }

        private static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                Component[] list = startQueue.OrderBy(Life.Order).ToArray();
                startQueue.Clear();
                foreach (Component c in list)
                {
                    c.inStartQueue = false;
                    if (!c.started && c.enableCalled && !c.destroyed)
                    {
                        c.started = true;
                        Life.Call(c, "Start");
                    }
                }
            }
        }

        internal static void AddInvoke(MonoBehaviour target, string method, float delay, float repeat)
        {
            invokes.Add(new Invocation { target = target, method = method, time = Time.time + delay, repeat = repeat });
        }

        internal static void AddTimer(float at, Action action)
        {
            invokes.Add(new Invocation { time = at, repeat = -1f, action = action });
        }

        internal static void CancelInvoke(MonoBehaviour target, string method)
        {
            invokes.RemoveAll(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));
        }

        internal static bool IsInvoking(MonoBehaviour target, string method)
        {
            return invokes.Any(i => ReferenceEquals(i.target, target) && (method == null || i.method == method));
        }

        private static void RunInvokes()
        {
            foreach (Invocation i in invokes.Where(i => i.time <= Time.time).ToArray())
            {
                if (!invokes.Contains(i))
                {
                    continue;
                }
                if (i.repeat > 0f)
                {
                    i.time += i.repeat;
                }
                else
                {
                    invokes.Remove(i);
                }
                if (i.action != null)
                {
                    Guard(i.action);
                }
                else if (!i.target.destroyed)
                {
                    if (Life.FindMethod(i.target.GetType(), i.method, 0) == null)
                    {
                        Debug.LogError("Trying to Invoke method: " + i.target.GetType().Name + "." + i.method + " couldn't be called.");
                    }
                    Life.Call(i.target, i.method);
                }
            }
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine, Coroutine parent)
        {
            Coroutine c = new Coroutine { owner = owner, routine = routine };
            coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutines(MonoBehaviour owner, Func<Coroutine, bool> which)
        {
            foreach (Coroutine c in coroutines.Where(r => ReferenceEquals(r.owner, owner) && which(r)).ToArray())
            {
                Finish(c);
            }
        }

        private static void Finish(Coroutine c)
        {
            c.done = true;
            coroutines.Remove(c);
        }

        // Advances a coroutine to its next yield; what it yields decides when it goes on.
        private static void Step(Coroutine c)
        {
            if (c.done)
            {
                return;
            }
            bool more;
            try
            {
                more = c.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogException(e, c.owner);
                more = false;
            }
            if (!more)
            {
                Finish(c);
                return;
            }
            object y = c.routine.Current;
            c.waitUntilTime = -1f;
            c.waitFor = null;
            if (y is WaitForSeconds)
            {
                // The wait here is counted against Time.time, and this stub's Time has no
                // timeScale, so the wait follows plain elapsed frame time. In Unity,
                // WaitForSeconds is scaled by Time.timeScale.
                c.waitUntilTime = Time.time + ((WaitForSeconds)y).seconds;
            }
            else if (y is IEnumerator && !(y is CustomYieldInstruction))
            {
                c.waitFor = StartCoroutine(c.owner, (IEnumerator)y, c);
            }
            else
            {
                c.waitFor = y as YieldInstruction ?? (object)(y as CustomYieldInstruction);
            }
            c.resumeFrame = Time.frameCount + 1;
        }

        private static bool Ready(Coroutine c)
        {
            if (Time.frameCount < c.resumeFrame)
            {
                return false;
            }
            if (c.waitUntilTime >= 0f)
            {
                return Time.time >= c.waitUntilTime;
            }
            object w = c.waitFor;
            if (w is Coroutine)
            {
                return ((Coroutine)w).done;
            }
            if (w is AsyncOperation)
            {
                return ((AsyncOperation)w).isDone;
            }
            if (w is CustomYieldInstruction)
            {
                return !((CustomYieldInstruction)w).keepWaiting;
            }
            return true;
        }

        private static void StepCoroutines()
        {
            foreach (Coroutine c in coroutines.ToArray())
            {
                if (!c.done && !c.owner.destroyed && Ready(c))
                {
                    Step(c);
                }
            }
        }

        private class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                PlayerLoop.Post(() => d(state));
            }

            public override void Send(SendOrPostCallback d, object state)
            {
                if (IsMainThread)
                {
                    d(state);
                    return;
                }
                using (ManualResetEventSlim done = new ManualResetEventSlim())
                {
                    PlayerLoop.Post(() =>
                    {
                        try
                        {
                            d(state);
                        }
                        finally
                        {
                            done.Set();
                        }
                    });
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy()
            {
                return this;
            }
        }
    }

    public class YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal bool done;
        internal object waitFor;
        internal float waitUntilTime = -1f;
        internal int resumeFrame;
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current { get { return null; } }
        public bool MoveNext() { return keepWaiting; }
        public virtual void Reset() { }
    }

    public sealed class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitUntil(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return !predicate(); } }
    }

    public sealed class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> predicate;
        public WaitWhile(Func<bool> predicate) { this.predicate = predicate; }
        public override bool keepWaiting { get { return predicate(); } }
    }

    public static class Time
    {
        private static readonly Stopwatch clock = new Stopwatch();
        private static float last;

        internal static void Start()
        {
            if (!clock.IsRunning)
            {
                clock.Start();
            }
        }

        internal static void BeginFrame()
        {
            Start();
            float now = (float)clock.Elapsed.TotalSeconds;
            if (frameCount > 0)
            {
                deltaTime = Mathf.Min(now - last, 0.3333333f);
                time += deltaTime;
            }
            last = now;
            frameCount++;
        }

        public static float time { get; private set; }
        public static float deltaTime { get; private set; }
        public static int frameCount { get; private set; }
    }
}
