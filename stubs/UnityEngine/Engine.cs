// Stand-in for the Unity engine's player loop: MonoBehaviour life cycle, coroutines, Invoke,
// deferred Destroy, Instantiate, scene loading and the game and real clocks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal readonly List<Engine.Timer> invokes = new List<Engine.Timer>();

        public static void print(object message) => Debug.Log(message);

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            Engine.coroutines.Add(co);
            co.Step();
            return co;
        }

        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.done = true; }

        public void StopAllCoroutines()
        {
            foreach (Coroutine co in coroutines) co.done = true;
            coroutines.Clear();
        }

        public void Invoke(string methodName, float time) => InvokeRepeating(methodName, time, -1f);

        public void InvokeRepeating(string methodName, float time, float repeatRate) =>
            invokes.Add(new Engine.Timer { owner = this, method = methodName, at = Time.time + time, rate = repeatRate });

        public void CancelInvoke() => invokes.Clear();
    }

    public class YieldInstruction { }

    public abstract class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        readonly float until;
        public WaitForSecondsRealtime(float time) { until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < until;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal Func<bool> done = () => true;
        public bool isDone => done();
    }

    public sealed class Coroutine : YieldInstruction
    {
        readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        Func<bool> ready = () => true;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            if (done || !ready()) return;
            while (!done && stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); done = true; break; }
                if (!more) { stack.Pop(); continue; }
                object current = top.Current;
                switch (current)
                {
                    case WaitForSeconds w:
                        float at = Time.time + w.seconds;
                        ready = () => Time.time >= at;
                        return;
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case AsyncOperation op:
                        ready = () => op.isDone;
                        return;
                    case Coroutine other:
                        ready = () => other.done;
                        return;
                    default:
                        int frame = Time.frameCount;
                        ready = () => Time.frameCount > frame;
                        return;
                }
            }
            done = true;
            owner.coroutines.Remove(this);
        }
    }

    /// <summary>The player loop. The start runs frames in real time; tests may step the clocks faster.</summary>
    public static class Engine
    {
        internal class Timer { public MonoBehaviour owner; public string method; public float at; public float rate; }

        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static readonly List<Object> pendingDestroy = new List<Object>();
        static readonly List<(Object obj, float at)> delayedDestroy = new List<(Object, float)>();
        static List<MonoBehaviour> loading;
        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>Called once at the start of every frame (Photon's message dispatch).</summary>
        public static event Action BeforeUpdate;

        internal static MethodInfo FindMethod(Type type, string name, int paramCount)
        {
            var key = (type, name, paramCount);
            if (methodCache.TryGetValue(key, out MethodInfo found)) return found;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(m => m.Name == name && (paramCount < 0 ? m.GetParameters().Length == 0 : m.GetParameters().Length <= paramCount));
                if (found != null) break;
            }
            return methodCache[key] = found;
        }

        internal static object Call(MonoBehaviour mb, MethodInfo m, object[] args)
        {
            try { return m.Invoke(mb, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        internal static void CallLifecycle(MonoBehaviour mb, string name)
        {
            MethodInfo m = FindMethod(mb.GetType(), name, -1);
            if (m == null) return;
            // Any life-cycle method returning IEnumerator becomes a coroutine here. Unity lets
            // Start be one, but reports an error for Awake, Update and the like.
            if (Call(mb, m, null) is IEnumerator routine && mb.gameObject.activeInHierarchy) mb.StartCoroutine(routine);
        }

        /// <summary>Sends a message to every live MonoBehaviour that has a method of that name.</summary>
        public static void Broadcast(string methodName, params object[] args)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb && mb.isActiveAndEnabled) Send(mb, methodName, args);
        }

        /// <summary>Calls the named method with the arguments, or with none where it takes none; false when it has no such method.</summary>
        internal static bool Send(MonoBehaviour mb, string methodName, object[] args)
        {
            MethodInfo m = FindMethod(mb.GetType(), methodName, args.Length == 0 ? -1 : args.Length);
            if (m == null) return false;
            Call(mb, m, m.GetParameters().Length == args.Length ? args : null);
            return true;
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            behaviours.Add(mb);
            if (loading != null) loading.Add(mb);
            else if (mb.gameObject.activeInHierarchy) Wake(mb);
        }

        static void Wake(MonoBehaviour mb)
        {
            if (mb.destroyed || mb.awoken) return;
            mb.awoken = true;
            CallLifecycle(mb, "Awake");
            if (mb && mb.enabled && mb.gameObject.activeInHierarchy) CallLifecycle(mb, "OnEnable");
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (GameObject g in go.SelfAndDescendants(true).ToArray())
            {
                if (g != go && !g.activeSelf) continue;
                foreach (MonoBehaviour mb in g.GetComponents<MonoBehaviour>())
                {
                    if (active)
                    {
                        if (!mb.awoken) { if (loading == null) Wake(mb); }
                        else if (mb.enabled) CallLifecycle(mb, "OnEnable");
                    }
                    else
                    {
                        if (mb.awoken && mb.enabled) CallLifecycle(mb, "OnDisable");
                        mb.StopAllCoroutines();
                    }
                }
            }
        }

        internal static void Destroy(Object obj, float t)
        {
            if (!obj) return;
            if (t > 0) delayedDestroy.Add((obj, Time.time + t));
            else if (!pendingDestroy.Contains(obj)) pendingDestroy.Add(obj);
        }

        static void DestroyNow(Object obj)
        {
            if (!obj) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyComponent(c, go.activeInHierarchy);
                go.transform.parent?.children.Remove(go.transform);
                gameObjects.Remove(go);
            }
            else if (obj is Component comp)
            {
                if (comp is Transform) { DestroyNow(comp.gameObject); return; }
                DestroyComponent(comp, comp.gameObject.activeInHierarchy);
                comp.gameObject.components.Remove(comp);
            }
            obj.destroyed = true;
        }

        static void DestroyComponent(Component c, bool active)
        {
            if (c is MonoBehaviour mb)
            {
                if (mb.awoken && active && mb.enabled) CallLifecycle(mb, "OnDisable");
                if (mb.awoken) CallLifecycle(mb, "OnDestroy");
                mb.StopAllCoroutines();
                mb.CancelInvoke();
                behaviours.Remove(mb);
            }
            c.destroyed = true;
        }

        /// <summary>A copy of the whole object tree with fresh components, references inside the tree remapped.</summary>
        internal static GameObject Clone(GameObject source, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            var pairs = new List<(Component from, Component to)>();
            var outer = loading;
            loading = new List<MonoBehaviour>();
            GameObject copy = CloneTree(source, map, pairs);
            copy.name = source.name + "(Clone)";
            if (parent != null) copy.transform.SetParent(parent, false);
            foreach (var (from, to) in pairs) CopyFields(from, to, map);
            var woken = loading;
            loading = outer;
            if (outer != null) outer.AddRange(woken);
            else foreach (MonoBehaviour mb in woken) if (mb.gameObject.activeInHierarchy) Wake(mb);
            return copy;
        }

        static GameObject CloneTree(GameObject source, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var copy = new GameObject(source.name) { tag = source.tag };
            copy.SetActive(source.activeSelf);
            map[source] = copy;
            map[source.transform] = copy.transform;
            pairs.Add((source.transform, copy.transform));
            foreach (Component c in source.components)
            {
                if (c is Transform || !c) continue;
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                nc.Attach(copy);
                copy.components.Add(nc);
                map[c] = nc;
                pairs.Add((c, nc));
                ComponentAdded(nc);
            }
            foreach (Transform child in source.transform.children)
                CloneTree(child.gameObject, map, pairs).transform.SetParent(copy.transform, false);
            return copy;
        }

        static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            if (from is Transform ft)
            {
                var tt = (Transform)to;
                tt.localPosition = ft.localPosition; tt.localRotation = ft.localRotation; tt.localScale = ft.localScale;
                return;
            }
            if (from is Behaviour fb) ((Behaviour)to).enabled = fb.enabled;
            for (Type t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Auto-property backing fields are copied even without SerializeField. Unity
                    // does not serialize them, so its Instantiate leaves them at their defaults.
                    if (f.IsDefined(typeof(NonSerializedAttribute)) || f.IsInitOnly || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null && !f.Name.Contains("BackingField"))) continue;
                    // Unity copies a UnityEvent's persistent listeners on Instantiate. Here such
                    // fields keep whatever the new component's constructor built.
                    if (typeof(Events.UnityEventBase).IsAssignableFrom(f.FieldType)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
        }

        static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o) return map.TryGetValue(o, out Object mapped) ? mapped : o;
            if (value is Array a)
            {
                var copy = (Array)a.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            if (value is IList list && value.GetType().IsGenericType)
            {
                var copy = (IList)Activator.CreateInstance(value.GetType());
                foreach (object item in list) copy.Add(Remap(item, map));
                return copy;
            }
            // Other objects, such as instances of serializable classes, are shared by reference.
            // In Unity the copy gets its own deep copy.
            return value;
        }

        /// <summary>Builds a scene: objects are created first, then every Awake runs, as when Unity loads a scene.</summary>
        internal static void BuildScene(Action build)
        {
            loading = new List<MonoBehaviour>();
            try { build(); }
            finally
            {
                var woken = loading;
                loading = null;
                foreach (MonoBehaviour mb in woken) if (mb && mb.gameObject.activeInHierarchy) Wake(mb);
            }
        }

        internal static void UnloadScene()
        {
            foreach (GameObject go in gameObjects.ToArray())
                if (go && go.transform.parent == null && !go.dontDestroyOnLoad) DestroyNow(go);
        }

        /// <summary>Runs one frame that lasted <paramref name="realDelta"/> seconds of real time.</summary>
        public static void Frame(float realDelta)
        {
            Time.realtimeSinceStartup += realDelta;
            Time.unscaledDeltaTime = realDelta;
            Time.deltaTime = Math.Min(realDelta, Time.maximumDeltaTime) * Time.timeScale;
            BeforeUpdate?.Invoke();

            float target = Time.time + Time.deltaTime;
            while (Time.fixedTime + Time.fixedDeltaTime <= target)
            {
                Time.fixedTime += Time.fixedDeltaTime;
                Time.time = Time.fixedTime;
                // Time.deltaTime keeps the frame's value during FixedUpdate, where Unity returns
                // fixedDeltaTime there.
                Each(mb => mb.started, "FixedUpdate");
                Triggers();
            }
            Time.time = target;

            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                if (mb && !mb.started && mb.awoken && mb.isActiveAndEnabled)
                {
                    mb.started = true;
                    CallLifecycle(mb, "Start");
                }
            }
            Each(mb => mb.started, "Update");

            foreach (MonoBehaviour mb in behaviours.ToArray())
            {
                foreach (Timer timer in mb.invokes.ToArray())
                {
                    if (!mb || Time.time < timer.at) continue;
                    if (timer.rate < 0) mb.invokes.Remove(timer); else timer.at += Math.Max(timer.rate, 0.0001f);
                    MethodInfo m = FindMethod(mb.GetType(), timer.method, -1);
                    if (m != null) Call(mb, m, null);
                }
            }
            foreach (Coroutine co in coroutines.ToArray()) co.Step();
            coroutines.RemoveAll(c => c.done);
            Each(mb => mb.started, "LateUpdate");

            foreach (var d in delayedDestroy.ToArray())
                if (Time.time >= d.at) { delayedDestroy.Remove(d); Destroy(d.obj, 0); }
            while (pendingDestroy.Count > 0)
            {
                Object[] batch = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (Object o in batch) DestroyNow(o);
            }
            SceneManager.LoadPending();
            Time.frameCount++;
        }

        static HashSet<(Collider, Collider)> touching = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Sends OnTriggerEnter(other) to both objects when two enabled colliders start to overlap:
        /// boxes from position and scale, no physics.
        /// </summary>
        static void Triggers()
        {
            // Unlike Unity, no Rigidbody or trigger flag is needed and collider size is ignored.
            // OnTriggerStay and OnTriggerExit are never sent.
            Collider[] colliders = Object.FindObjectsOfType<Collider>().Where(c => c.enabled).ToArray();
            var now = new HashSet<(Collider, Collider)>();
            for (int i = 0; i < colliders.Length; i++)
                for (int j = i + 1; j < colliders.Length; j++)
                {
                    Collider a = colliders[i], b = colliders[j];
                    if (!Overlap(a.transform, b.transform)) continue;
                    now.Add((a, b));
                    if (touching.Contains((a, b)) || touching.Contains((b, a))) continue;
                    foreach (var (self, other) in new[] { (a, b), (b, a) })
                        foreach (MonoBehaviour mb in self.GetComponents<MonoBehaviour>())
                            if (mb && mb.isActiveAndEnabled) Send(mb, "OnTriggerEnter", new object[] { other });
                }
            touching = now;
        }

        static bool Overlap(Transform a, Transform b)
        {
            Vector3 d = a.position - b.position, sa = a.lossyScale, sb = b.lossyScale;
            return Math.Abs(d.x) * 2 < Math.Abs(sa.x) + Math.Abs(sb.x) && Math.Abs(d.y) * 2 < Math.Abs(sa.y) + Math.Abs(sb.y)
                && Math.Abs(d.z) * 2 < Math.Abs(sa.z) + Math.Abs(sb.z);
        }

        static void Each(Func<MonoBehaviour, bool> when, string method)
        {
            foreach (MonoBehaviour mb in behaviours.ToArray())
                if (mb && mb.isActiveAndEnabled && when(mb)) CallLifecycle(mb, method);
        }

        /// <summary>Runs frames in real time, about 60 a second, until Application.Quit().</summary>
        public static void Run()
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            double last = 0;
            while (!Application.isQuitting)
            {
                double now = clock.Elapsed.TotalSeconds;
                Frame((float)(now - last));
                last = now;
                int sleep = (int)((now + 1.0 / 60 - clock.Elapsed.TotalSeconds) * 1000);
                if (sleep > 0) System.Threading.Thread.Sleep(sleep);
            }
        }

        /// <summary>Destroys every object but the loader's and clears the quit flag (for tests).</summary>
        public static void Reset()
        {
            foreach (GameObject go in gameObjects.ToArray()) if (go.name != "BepInEx_Manager") DestroyNow(go);
            pendingDestroy.Clear();
            delayedDestroy.Clear();
            coroutines.Clear();
            Application.isQuitting = false;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float maximumDeltaTime { get; set; } = 0.3333333f;
        public static float realtimeSinceStartup { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    public delegate void LogCallback(string condition, string stackTrace, LogType type);

    public static class Application
    {
        public static event LogCallback logMessageReceived;
        public static bool isQuitting { get; internal set; }
        public static bool isEditor => false;

        /// <summary>The game's folder: saved preferences and the loader's files live here.</summary>
        public static string persistentDataPath { get; set; } = System.IO.Directory.GetCurrentDirectory();

        public static void Quit()
        {
            isQuitting = true;
            Console.WriteLine("Application.Quit()");
        }

        /// <summary>
        /// Opens nothing: the URL is only logged.
        /// </summary>
        public static void OpenURL(string url) => Debug.Log("OpenURL: " + url);

        internal static void Log(string condition, string stackTrace, LogType type)
        {
            Console.WriteLine((type == LogType.Log ? "" : type + ": ") + condition);
            logMessageReceived?.Invoke(condition, stackTrace, type);
        }
    }

    public static class Debug
    {
        static string Trace() => new System.Diagnostics.StackTrace(2, true).ToString();
        public static void Log(object message) => Application.Log(message?.ToString() ?? "Null", Trace(), LogType.Log);
        public static void LogWarning(object message) => Application.Log(message?.ToString() ?? "Null", Trace(), LogType.Warning);
        public static void LogError(object message) => Application.Log(message?.ToString() ?? "Null", Trace(), LogType.Error);
        public static void LogException(Exception e) => Application.Log(e.GetType().Name + ": " + e.Message, e.StackTrace ?? "", LogType.Exception);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        static readonly Dictionary<string, Action> builders = new Dictionary<string, Action>();
        static Scene active;
        static string pending;

        /// <summary>The engine's part of a scene: what its .unity file would hold.</summary>
        public static void RegisterScene(string name, Action build) => builders[name] = build;

        public static Scene GetActiveScene() => active;

        /// <summary>Loads at the end of the current frame, as Unity does.</summary>
        public static void LoadScene(string sceneName)
        {
            // Unity logs an error for a scene it cannot load and does not throw. This throws
            // ArgumentException.
            if (!builders.ContainsKey(sceneName)) throw new ArgumentException("Scene '" + sceneName + "' couldn't be loaded");
            pending = sceneName;
        }

        internal static void LoadPending()
        {
            if (pending == null) return;
            string name = pending;
            pending = null;
            Engine.UnloadScene();
            active = new Scene { name = name };
            Engine.BuildScene(builders[name]);
        }
    }
}
