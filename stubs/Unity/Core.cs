// Stand-in for the Unity engine (UnityEngine): objects, components, lifecycle, coroutines and the
// frame loop. Only what the game's scripts call; nothing is drawn. Written from the scripts' calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public class SpaceAttribute : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public class CreateAssetMenuAttribute : Attribute { public string menuName; }

    public class Object
    {
        string objectName;

        /// <summary>A component's name is its object's.</summary>
        public string name
        {
            get { return this is Component c && c.gameObject != null ? c.gameObject.name : objectName; }
            // On a component, a name set here is hidden by the getter while it has an object;
            // Unity's setter renames the object itself.
            set { objectName = value; }
        }

        internal bool destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object o) { return ReferenceEquals(this, o); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static void Destroy(Object obj)
        {
            if (obj != null) EngineLoop.destroyQueue.Add(obj);
        }

        public static void DontDestroyOnLoad(Object obj)
        {
            GameObject go = obj as GameObject ?? (obj as Component)?.gameObject;
            while (go.transform.parent != null) go = go.transform.parent.gameObject;
            // The topmost ancestor is marked, so a child keeps its whole tree across scene loads;
            // Unity applies DontDestroyOnLoad only to root objects and warns for others.
            go.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object
        {
            // The clone lands at the origin with no rotation; Unity's one-argument Instantiate
            // keeps the original's position and rotation.
            return Instantiate(original, Vector3.zero, Quaternion.identity);
        }

        /// <summary>
        /// Clones the whole object with its children; references held by the clone's components
        /// that point into the original are pointed at the matching clone parts.
        /// </summary>
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.cloneInto(map);
            foreach (var kv in map)
                if (kv.Value is Component c) c.remap(map);
            // The rotation argument is not applied to the clone, while Unity sets it.
            copy.transform.position = position;
            copy.activate();
            return (T)map[original];
        }

        internal void internalDestroy()
        {
            if (destroyed) return;
            if (this is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) child.gameObject.internalDestroy();
                foreach (var c in go.components.ToArray()) c.internalDestroy();
                go.transform.parent?.children.Remove(go.transform);
                EngineLoop.objects.Remove(go);
            }
            else if (this is Behaviour b)
            {
                if (b.enabledCalled) { b.enabledCalled = false; b.call("OnDisable"); }
                if (b.awakeCalled) b.call("OnDestroy");
                EngineLoop.stopCoroutines(b);
            }
            destroyed = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new()
        {
            // No Awake or OnEnable is sent to the new object, unlike Unity, which sends both to a
            // newly created ScriptableObject.
            return new T();
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool keptOnLoad;
        bool activeSelfValue = true;
        /// <summary>Stand-in only: an asset (prefab) lives outside the scene and gets no lifecycle.</summary>
        public bool isAsset;

        public GameObject() : this("GameObject") { }

        public GameObject(string name)
        {
            this.name = name;
            AddComponent<Transform>();
            EngineLoop.objects.Add(this);
        }

        internal GameObject(string name, Transform t)
        {
            this.name = name;
            t.gameObject = this;
            components.Add(t);
            EngineLoop.objects.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public bool activeSelf { get { return activeSelfValue; } }

        public bool activeInHierarchy
        {
            get { return activeSelfValue && !isAsset && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); }
        }

        public GameObject gameObject { get { return this; } }

        public T AddComponent<T>() where T : Component, new()
        {
            if (typeof(T) == typeof(RectTransform) && components.Count > 0 && !(components[0] is RectTransform))
            {
                var rt = new RectTransform { gameObject = this };
                components[0] = rt;
                return (T)(Component)rt;
            }
            var c = new T { gameObject = this };
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy && !EngineLoop.loading) b.awake();
            return c;
        }

        public T GetComponent<T>() where T : class
        {
            foreach (var c in components)
                if (c is T t) return t;
            return null;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelfValue) return;
            if (value)
            {
                activeSelfValue = true;
                activate();
            }
            else
            {
                bool was = activeInHierarchy;
                activeSelfValue = false;
                if (was) deactivate();
            }
        }

        internal void activate()
        {
            if (!activeInHierarchy || EngineLoop.loading) return;
            foreach (var c in components.ToArray())
                if (c is Behaviour b) b.awake();
            foreach (var child in transform.children.ToArray()) child.gameObject.activate();
        }

        void deactivate()
        {
            foreach (var c in components.ToArray())
                if (c is Behaviour b && b.enabledCalled)
                {
                    b.enabledCalled = false;
                    b.call("OnDisable");
                    EngineLoop.stopCoroutines(b);
                }
            foreach (var child in transform.children.ToArray())
                if (child.gameObject.activeSelf) child.gameObject.deactivate();
        }

        internal GameObject cloneInto(Dictionary<Object, Object> map)
        {
            var t = (Transform)transform.cloneComponent();
            // The clone keeps the original's name; Unity appends "(Clone)" to it.
            var copy = new GameObject(name, t) { activeSelfValue = activeSelfValue };
            map[this] = copy;
            map[transform] = t;
            t.children.Clear();
            t.parent = null;
            for (int i = 1; i < components.Count; i++)
            {
                var c = components[i].cloneComponent();
                c.gameObject = copy;
                copy.components.Add(c);
                map[components[i]] = c;
            }
            foreach (var child in transform.children)
            {
                var cc = child.gameObject.cloneInto(map);
                cc.transform.parent = t;
                t.children.Add(cc.transform);
            }
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() where T : class { return gameObject.GetComponent<T>(); }

        internal Component cloneComponent()
        {
            // MemberwiseClone copies every field, private and non-serialized ones too; Unity's
            // Instantiate copies only serialized fields and leaves the rest at their defaults.
            var c = (Component)MemberwiseClone();
            if (c is Behaviour b) { b.awakeCalled = false; b.enabledCalled = false; b.startCalled = false; }
            if (c is Transform t) t.children = new List<Transform>();
            return c;
        }

        internal void remap(Dictionary<Object, Object> map)
        {
            for (Type type = GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v is Object o && map.TryGetValue(o, out var mapped))
                        f.SetValue(this, mapped);
                    else if (v is IList list && !(v is Array))
                    {
                        // Serialized lists are copied, so a clone never shares the prefab's.
                        var copy = (IList)Activator.CreateInstance(v.GetType());
                        foreach (var item in list) copy.Add(item);
                        f.SetValue(this, copy);
                    }
                }
        }
    }

    public class Behaviour : Component
    {
        internal bool awakeCalled, enabledCalled, startCalled;
        /// <summary>
        /// A plain field: changing it sends no OnEnable or OnDisable, whereas setting Unity's
        /// enabled property does.
        /// </summary>
        public bool enabled = true;

        internal void awake()
        {
            if (!awakeCalled)
            {
                awakeCalled = true;
                call("Awake");
            }
            if (!enabledCalled && enabled && gameObject.activeInHierarchy && !destroyed)
            {
                enabledCalled = true;
                call("OnEnable");
            }
        }

        internal void call(string method)
        {
            for (Type type = GetType(); type != typeof(Behaviour); type = type.BaseType)
            {
                var m = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    try { m.Invoke(this, null); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
                    return;
                }
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var co = new Coroutine(this, routine);
            EngineLoop.coroutines.Add(co);
            co.advance();
            return co;
        }

        public void StopCoroutine(Coroutine co)
        {
            if (co != null) co.done = true;
        }
    }

    public class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly IEnumerator routine;
        internal bool done;
        float resumeAt;
        CustomYieldInstruction waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void step()
        {
            if (!done && Time.time >= resumeAt && (waitFor == null || !waitFor.keepWaiting)) advance();
        }

        internal void advance()
        {
            try
            {
                if (!routine.MoveNext()) { done = true; return; }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogException(e);
                return;
            }
            // Any other yielded value, such as null, an AsyncOperation or a Coroutine, resumes on
            // the next frame; Unity waits until a yielded AsyncOperation is done or a yielded
            // Coroutine has finished.
            waitFor = routine.Current as CustomYieldInstruction;
            resumeAt = routine.Current is WaitForSeconds w ? Time.time + w.seconds : 0;
        }
    }

    public class YieldInstruction { }

    public class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    /// <summary>Every request here is done at the end of the frame that made it.</summary>
    public class AsyncOperation : YieldInstruction
    {
        internal AsyncOperation()
        {
            EngineLoop.frameEnd.Add(() => isDone = true);
        }

        public bool isDone { get; private set; }
        public float progress { get { return isDone ? 1 : 0; } }
    }

    public class StateMachineBehaviour : ScriptableObject
    {
        public virtual void OnStateEnter(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
        public virtual void OnStateExit(Animator animator, AnimatorStateInfo stateInfo, int layerIndex) { }
    }

    /// <summary>
    /// Stand-in only: the frame loop a host drives. Each step sets the time, runs Start once and
    /// Update on active behaviours, advances coroutines and tweens, then finishes destroys and
    /// scene loads.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Action> frameEnd = new List<Action>();
        static readonly Dictionary<string, Action> scenes = new Dictionary<string, Action>();
        internal static bool loading;
        static string pendingScene;

        /// <summary>Name of the scene loaded last.</summary>
        public static string currentScene { get; private set; }

        /// <summary>Registers what a scene holds: the action creates its objects and wires them.</summary>
        public static void registerScene(string name, Action build)
        {
            scenes[name] = build;
        }

        internal static AsyncOperation requestScene(string name)
        {
            if (!scenes.ContainsKey(name)) throw new ArgumentException("Scene not registered: " + name);
            pendingScene = name;
            return new AsyncOperation();
        }

        /// <summary>Loads a registered scene now, replacing every object not kept on load.</summary>
        public static void loadScene(string name)
        {
            pendingScene = null;
            foreach (var go in objects.ToArray())
                if (!go.keptOnLoad && go.transform.parent == null && !go.isAsset) go.internalDestroy();
            currentScene = name;
            int first = objects.Count;
            loading = true;
            try { scenes[name](); }
            finally { loading = false; }
            foreach (var go in objects.GetRange(first, objects.Count - first).ToArray())
                if (go.transform.parent == null) go.activate();
        }

        /// <summary>Runs one frame of the given length in seconds.</summary>
        public static void step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            foreach (var b in behaviours())
                if (!b.startCalled && b.enabledCalled)
                {
                    b.startCalled = true;
                    b.call("Start");
                }
            // Only Start and Update reach behaviours; FixedUpdate and LateUpdate, which Unity also
            // sends every frame, are never called.
            foreach (var b in behaviours())
                if (b.startCalled && b.enabledCalled && !b.destroyed) b.call("Update");
            foreach (var co in coroutines.ToArray())
                if (!co.owner.destroyed) co.step();
            coroutines.RemoveAll(c => c.done || c.owner.destroyed);
            DG.Tweening.DOTween.step(deltaTime);
            Input.endFrame();
            foreach (var o in destroyQueue.ToArray()) o.internalDestroy();
            destroyQueue.Clear();
            foreach (var a in frameEnd.ToArray()) a();
            frameEnd.Clear();
            if (pendingScene != null) loadScene(pendingScene);
        }

        static List<Behaviour> behaviours()
        {
            var list = new List<Behaviour>();
            foreach (var go in objects.ToArray())
                if (go.activeInHierarchy)
                    foreach (var c in go.components)
                        if (c is Behaviour b) list.Add(b);
            return list;
        }

        /// <summary>Every live object whose component of type T is found, for hosts and tests.</summary>
        public static List<T> findAll<T>() where T : Component
        {
            var list = new List<T>();
            foreach (var go in objects)
                if (!go.destroyed && !go.isAsset)
                    foreach (var c in go.components)
                        if (c is T t) list.Add(t);
            return list;
        }

        internal static void stopCoroutines(Behaviour b)
        {
            foreach (var co in coroutines)
                if (co.owner == (object)b) co.done = true;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager
    {
        public static AsyncOperation LoadSceneAsync(string sceneName)
        {
            return EngineLoop.requestScene(sceneName);
        }
    }
}
