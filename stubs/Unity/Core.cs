// Stand-in for the Unity engine (objects, components, transforms, lifecycle, coroutines, frame loop), written for this project.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum FindObjectsInactive { Exclude, Include }

    public class Object
    {
        string objectName;
        internal bool destroyed, destroyQueued;
        public virtual string name { get => objectName; set => objectName = value; }
        public HideFlags hideFlags { get; set; }

        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            if (a is null) return b is null || b.destroyed;
            if (b is null) return a.destroyed;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => destroyed ? "null" : name + " (" + GetType().Name + ")";

        public static void Destroy(Object obj)
        {
            if (obj is null || obj.destroyed || obj.destroyQueued) return;
            obj.destroyQueued = true;
            EngineLoop.destroyQueue.Add(obj);
        }

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is null) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject g) return (T)(Object)Cloner.Clone(g, parent, out _);
            if (original is not Component c) throw new NotSupportedException("Instantiate supports GameObjects and Components only.");
            Cloner.Clone(c.gameObject, parent, out var map);
            return (T)map[c];
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindAnyObjectByType<T>(FindObjectsInactive.Exclude);
        public static T FindAnyObjectByType<T>(FindObjectsInactive findObjectsInactive) where T : Object
        {
            bool inactive = findObjectsInactive == FindObjectsInactive.Include;
            foreach (var root in EngineLoop.roots.ToArray())
                foreach (var go in EngineLoop.Walk(root, inactive))
                    foreach (var c in go.components)
                        if (c is T t && !c.destroyed) return t;
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal Transform tr;
        internal bool activeFlag = true, isAsset;

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Transform t = Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform();
            t.go = this; tr = t; this.components.Add(t);
            EngineLoop.roots.Add(this);
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }
        internal GameObject(string name, Transform t) { this.name = name; t.go = this; tr = t; components.Add(t); }

        public Transform transform => tr;
        public bool activeSelf => activeFlag;
        public bool activeInHierarchy
        {
            get
            {
                if (!activeFlag || destroyed) return false;
                var p = tr.parentT;
                return p is null ? !isAsset : p.go.activeInHierarchy;
            }
        }

        public void SetActive(bool value)
        {
            if (activeFlag == value || destroyed) return;
            bool was = activeInHierarchy;
            activeFlag = value;
            if (was != activeInHierarchy) EngineLoop.Sync(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type == typeof(RectTransform) && tr is not RectTransform) tr.ReplaceWithRect();
                return tr;
            }
            if (type.IsAbstract) throw new ArgumentException("Cannot add abstract component " + type.Name);
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this;
            components.Add(c);
            if (c is Behaviour b) EngineLoop.SyncBehaviour(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (var c in components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
        // As Unity 6: the object itself is always searched; below it, only children that are active (activeSelf) unless includeInactive.
        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (var go in EngineLoop.Walk(this, includeInactive, true))
                foreach (var c in go.components) if (c is T t) return t;
            return default;
        }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            foreach (var go in EngineLoop.Walk(this, includeInactive, true))
                foreach (var c in go.components) if (c is T t) list.Add(t);
            return list.ToArray();
        }
    }

    public class Component : Object
    {
        internal GameObject go;
        public GameObject gameObject => go;
        public Transform transform => go?.tr;
        public override string name { get => go?.name; set => go.name = value; }
        public T GetComponent<T>() => go.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => go.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true, awoken, live, started;
        public bool enabled
        {
            get => enabledFlag;
            set { if (enabledFlag == value) return; enabledFlag = value; if (go != null) EngineLoop.SyncBehaviour(this); }
        }
        public bool isActiveAndEnabled => enabledFlag && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => EngineLoop.StartCoroutine(this, routine);
        public void StopCoroutine(Coroutine routine) { if (routine != null && routine.owner == this) routine.done = true; }
        public void StopAllCoroutines() => EngineLoop.StopCoroutines(this);
        public void Invoke(string methodName, float time) => EngineLoop.invokes.Add(new EngineLoop.PendingInvoke { owner = this, method = methodName, at = Time.time + time, order = EngineLoop.invokeCounter++ });
        public void CancelInvoke(string methodName) => EngineLoop.invokes.RemoveAll(i => i.owner == this && i.method == methodName);
    }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentT;
        internal readonly List<Transform> children = new List<Transform>();
        Vector3 localPos;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public virtual Vector3 localPosition { get => localPos; set => localPos = value; }
        public Vector3 position
        {
            // In this stub, world position is just the parent's position plus localPosition;
            // unlike Unity, parent rotation and scale do not affect it.
            get => parentT is null ? localPosition : parentT.position + localPosition;
            set => localPosition = parentT is null ? value : value - parentT.position;
        }

        public Transform parent { get => parentT; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int index)
        {
            if (index < 0 || index >= children.Count) throw new UnityException("Transform child out of bounds");
            return children[index];
        }

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (ReferenceEquals(p, parentT) || destroyed) return;
            for (var t = p; t is not null; t = t.parentT)
                if (ReferenceEquals(t, this)) { Debug.LogError("Cannot make a Transform a child of itself or its descendants."); return; }
            Vector3 world = position;
            bool was = go.activeInHierarchy;
            if (parentT is null) EngineLoop.roots.Remove(go); else parentT.children.Remove(this);
            parentT = p;
            if (p is null) { if (!go.isAsset) EngineLoop.roots.Add(go); }
            else p.children.Add(this);
            // Only world position is kept here; Unity also keeps world rotation and scale by
            // adjusting localRotation and localScale, which this stub leaves unchanged.
            if (worldPositionStays) position = world;
            if (was != go.activeInHierarchy) EngineLoop.Sync(go);
        }

        public int GetSiblingIndex() => parentT is null ? EngineLoop.roots.IndexOf(go) : parentT.children.IndexOf(this);
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);
        public void SetSiblingIndex(int index)
        {
            if (parentT is null)
            {
                if (!EngineLoop.roots.Remove(go)) return;
                EngineLoop.roots.Insert(Math.Clamp(index, 0, EngineLoop.roots.Count), go);
                return;
            }
            parentT.children.Remove(this);
            parentT.children.Insert(Math.Clamp(index, 0, parentT.children.Count), this);
        }

        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
            {
                Transform next = null;
                foreach (var c in t.children) if (c.go.name == part) { next = c; break; }
                if (next is null) return null;
                t = next;
            }
            return t;
        }
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();

        internal virtual void CopyFrom(Transform o) { localPos = o.localPos; localScale = o.localScale; localRotation = o.localRotation; }

        internal void ReplaceWithRect()
        {
            var rt = new RectTransform { go = go, parentT = parentT };
            rt.localPosition = localPos; rt.localScale = localScale; rt.localRotation = localRotation;
            if (parentT is not null) parentT.children[parentT.children.IndexOf(this)] = rt;
            foreach (var c in children) { c.parentT = rt; rt.children.Add(c); }
            children.Clear();
            go.components[0] = rt; go.tr = rt; destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        float z;

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set
            {
                Vector2 offset = value - offsetMin;
                sizeDelta -= offset;
                anchoredPosition += Vector2.Scale(offset, Vector2.one - pivot);
            }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set
            {
                Vector2 offset = value - offsetMax;
                sizeDelta += offset;
                anchoredPosition += Vector2.Scale(offset, pivot);
            }
        }
        public Rect rect
        {
            get
            {
                Vector2 size = sizeDelta;
                if (parentT is RectTransform p)
                {
                    Rect pr = p.rect;
                    size += new Vector2(pr.width * (anchorMax.x - anchorMin.x), pr.height * (anchorMax.y - anchorMin.y));
                }
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }
        Vector2 AnchorReference()
        {
            if (parentT is not RectTransform p) return Vector2.zero;
            Rect pr = p.rect;
            return new Vector2(pr.x + pr.width * (anchorMin.x + (anchorMax.x - anchorMin.x) * pivot.x),
                               pr.y + pr.height * (anchorMin.y + (anchorMax.y - anchorMin.y) * pivot.y));
        }
        public override Vector3 localPosition
        {
            get { Vector2 a = AnchorReference() + anchoredPosition; return new Vector3(a.x, a.y, z); }
            set { anchoredPosition = (Vector2)value - AnchorReference(); z = value.z; }
        }
        internal override void CopyFrom(Transform o)
        {
            base.CopyFrom(o);
            if (o is not RectTransform r) return;
            anchorMin = r.anchorMin; anchorMax = r.anchorMax; anchoredPosition = r.anchoredPosition;
            sizeDelta = r.sizeDelta; pivot = r.pivot; z = r.z;
        }
    }

    public class UnityException : Exception { public UnityException(string message) : base(message) { } }

    public class YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float seconds; public WaitForSeconds(float seconds) { this.seconds = seconds; } }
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
                if (until < 0f) until = Time.unscaledTime + waitTime;
                if (Time.unscaledTime < until) return true;
                until = -1f;
                return false;
            }
        }
        public override void Reset() => until = -1f;
    }

    public class AsyncOperation : YieldInstruction
    {
        internal bool done;
        public bool isDone => done;
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object wait;
        internal float resumeAt;
        internal int steppedFrame;
        internal bool done;
    }

    static class Cloner
    {
        static readonly MethodInfo MemberwiseCloneMethod = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
        static readonly HashSet<Type> engineBases = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(RectTransform), typeof(object) };

        internal static GameObject Clone(GameObject original, Transform parent, out Dictionary<Object, Object> map)
        {
            map = new Dictionary<Object, Object>();
            var pairs = new List<(Component, Component)>();
            GameObject clone = Build(original, map, pairs);
            clone.name = original.name + "(Clone)";
            foreach (var (src, dst) in pairs) CopyFields(src, dst, map);
            if (parent is null) EngineLoop.roots.Add(clone);
            else { clone.tr.parentT = parent; parent.children.Add(clone.tr); }
            if (clone.activeInHierarchy) EngineLoop.Sync(clone);
            return clone;
        }

        static GameObject Build(GameObject o, Dictionary<Object, Object> map, List<(Component, Component)> pairs)
        {
            var t = o.tr is RectTransform ? new RectTransform() : new Transform();
            var g = new GameObject(o.name, t) { activeFlag = o.activeFlag, hideFlags = o.hideFlags };
            t.CopyFrom(o.tr);
            map[o] = g; map[o.tr] = t;
            foreach (var c in o.components)
            {
                if (c is Transform || c.destroyed) continue;
                var n = (Component)Activator.CreateInstance(c.GetType(), true);
                n.go = g; n.hideFlags = c.hideFlags;
                if (c is Behaviour cb) ((Behaviour)n).enabledFlag = cb.enabledFlag;
                g.components.Add(n);
                map[c] = n; pairs.Add((c, n));
            }
            foreach (var child in o.tr.children)
            {
                var cg = Build(child.go, map, pairs);
                cg.tr.parentT = t; t.children.Add(cg.tr);
            }
            return g;
        }

        static void CopyFields(object src, object dst, Dictionary<Object, Object> map)
        {
            // Copies every instance field declared on the component's own classes, public or
            // private, serialized or not; Unity's Instantiate copies only serialized fields, so in
            // Unity a private non-serialized field of the clone keeps its initializer value
            // instead of the original's.
            for (Type t = src.GetType(); t != null && !engineBases.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(dst, Convert(f.GetValue(src), f.GetValue(dst), map, 0));
        }

        static object Convert(object value, object existing, Dictionary<Object, Object> map, int depth)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out var m) ? m : o;
                // Delegates are shared by reference with the original here; Unity does not
                // serialize delegates, so its clones do not receive them.
                case string or Delegate: return value;
                // The clone gets its own initial event instance or a new empty one, so no
                // listeners carry over; Unity copies an event's persistent listeners set in the
                // Inspector to the clone.
                case Events.UnityEventBase: return existing ?? Activator.CreateInstance(value.GetType(), true);
                case Array a:
                    var arr = Array.CreateInstance(a.GetType().GetElementType(), a.Length);
                    for (int i = 0; i < a.Length; i++) arr.SetValue(Convert(a.GetValue(i), null, map, depth + 1), i);
                    return arr;
            }
            Type type = value.GetType();
            if (type.IsValueType) return value;
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var src = (IList)value;
                var list = (IList)Activator.CreateInstance(type, src.Count);
                foreach (var item in src) list.Add(Convert(item, null, map, depth + 1));
                return list;
            }
            if (type.IsDefined(typeof(SerializableAttribute), false) && !typeof(IEnumerable).IsAssignableFrom(type) && depth < 10)
            {
                object copy = MemberwiseCloneMethod.Invoke(value, null);
                for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, Convert(f.GetValue(value), null, map, depth + 1));
                return copy;
            }
            return existing ?? value;
        }
    }

    public static class EngineLoop
    {
        internal sealed class PendingInvoke { public MonoBehaviour owner; public string method; public float at; public long order; }

        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<GameObject> assets = new List<GameObject>();
        internal static readonly List<Behaviour> pendingStarts = new List<Behaviour>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<PendingInvoke> invokes = new List<PendingInvoke>();
        internal static readonly List<Object> destroyQueue = new List<Object>();
        internal static long invokeCounter;
        internal static int frame;
        static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        public static IReadOnlyList<GameObject> Roots => roots;
        public static bool QuitRequested { get; internal set; }
        public static bool HasPendingWebRequests => Networking.UnityWebRequest.PendingCount > 0;

        public static void Frame(float deltaTime)
        {
            frame++;
            Time.Advance(deltaTime);
            Networking.UnityWebRequest.CompleteFinished();
            InputSystem.Keyboard.current.BeginFrame();

            var starts = pendingStarts.ToArray();
            pendingStarts.Clear();
            foreach (var b in starts)
            {
                if (b.started || b.destroyed || !b.live) continue;
                b.started = true;
                Call(b, "Start");
            }

            RunPhase("Update");

            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.steppedFrame == frame || !Ready(co)) continue;
                if (co.owner.destroyed || !co.owner.go.activeInHierarchy) { co.done = true; continue; }
                Step(co);
            }
            coroutines.RemoveAll(c => c.done);

            var due = invokes.FindAll(i => i.at <= Time.time);
            due.Sort((a, b) => a.at != b.at ? a.at.CompareTo(b.at) : a.order.CompareTo(b.order));
            foreach (var inv in due)
            {
                if (!invokes.Remove(inv) || inv.owner.destroyed) continue;
                var m = FindMethod(inv.owner.GetType(), inv.method);
                if (m == null) { Debug.LogError("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called."); continue; }
                Invoke(inv.owner, m);
            }

            RunPhase("LateUpdate");
            ProcessDestroys();
            InputSystem.Keyboard.current.EndFrame();
        }

        public static void MakeAsset(GameObject go)
        {
            if (go.tr.parentT is not null) go.tr.SetParent(null, false);
            roots.Remove(go);
            go.isAsset = true;
            if (!assets.Contains(go)) assets.Add(go);
            foreach (var g in Walk(go, true))
                foreach (var c in g.components)
                    if (c is Behaviour b) { b.live = false; if (b is MonoBehaviour mb) StopCoroutines(mb); }
        }

        public static void Reset()
        {
            foreach (var g in roots.ToArray()) MarkDestroyed(g);
            foreach (var g in assets.ToArray()) MarkDestroyed(g);
            foreach (var o in destroyQueue) o.destroyed = true;
            roots.Clear(); assets.Clear(); pendingStarts.Clear(); invokes.Clear(); destroyQueue.Clear();
            foreach (var c in coroutines) c.done = true;
            coroutines.Clear();
            frame = 0;
            Time.ResetClock();
            InputSystem.Keyboard.current.ResetKeys();
            QuitRequested = false;
            PlayerPrefs.Unload();
            Networking.UnityWebRequest.ForgetPending();
            RunRuntimeInitializers();
        }

        static void RunRuntimeInitializers()
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm.IsDynamic || Array.TrueForAll(asm.GetReferencedAssemblies(), r => r.Name != "UnityEngine")) continue;
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types; }
                foreach (var t in types)
                {
                    if (t == null) continue;
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false) && m.GetParameters().Length == 0 && !m.ContainsGenericParameters)
                            try { m.Invoke(null, BindingFlags.DoNotWrapExceptions, null, null, null); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }

        internal static IEnumerable<GameObject> Walk(GameObject root, bool includeInactive, bool searchRoot = false)
        {
            if (!includeInactive && !searchRoot && !root.activeInHierarchy) yield break;
            var stack = new Stack<GameObject>();
            stack.Push(root);
            while (stack.Count > 0)
            {
                var g = stack.Pop();
                yield return g;
                for (int i = g.tr.children.Count - 1; i >= 0; i--)
                {
                    var c = g.tr.children[i].go;
                    if (includeInactive || c.activeFlag) stack.Push(c);
                }
            }
        }

        static void RunPhase(string method)
        {
            var list = new List<Behaviour>();
            foreach (var root in roots.ToArray())
                foreach (var g in Walk(root, false))
                    foreach (var c in g.components)
                        if (c is MonoBehaviour b && b.live && b.started && FindLifecycle(b.GetType(), method) != null) list.Add(b);
            foreach (var b in list)
                if (b.live && !b.destroyed) Call(b, method);
        }

        internal static void Sync(GameObject g)
        {
            bool active = g.activeInHierarchy;
            foreach (var c in g.components.ToArray())
            {
                if (c is not Behaviour b || b.go != g) continue;
                SyncBehaviour(b);
                if (!active && b is MonoBehaviour mb) StopCoroutines(mb);
            }
            foreach (var child in g.tr.children.ToArray())
                if (ReferenceEquals(child.parentT, g.tr)) Sync(child.go);
        }

        internal static void SyncBehaviour(Behaviour b)
        {
            if (b.destroyed || b.go == null) return;
            if (!b.awoken && b.go.activeInHierarchy)
            {
                b.awoken = true;
                Call(b, "Awake");
                if (b.destroyed) return;
            }
            bool live = b.enabledFlag && b.go.activeInHierarchy;
            if (live == b.live) return;
            b.live = live;
            if (live)
            {
                if (!b.started) pendingStarts.Add(b);
                Call(b, "OnEnable");
            }
            else Call(b, "OnDisable");
        }

        static MethodInfo FindLifecycle(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour); t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            methods[(type, name)] = m;
            return m;
        }

        static MethodInfo FindMethod(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(object); t = t.BaseType)
            {
                var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null) return m;
            }
            return null;
        }

        static void Call(Behaviour b, string name)
        {
            var m = FindLifecycle(b.GetType(), name);
            if (m != null) Invoke(b, m);
        }

        static void Invoke(Behaviour b, MethodInfo m)
        {
            object result;
            try { result = m.Invoke(b, BindingFlags.DoNotWrapExceptions, null, null, null); }
            catch (Exception e) { Debug.LogException(e); return; }
            if (result is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (owner.destroyed || !owner.go.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + owner.name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = owner };
            co.stack.Push(routine);
            coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopCoroutines(MonoBehaviour owner)
        {
            foreach (var c in coroutines) if (c.owner == owner) c.done = true;
        }

        static bool Ready(Coroutine co) => co.wait switch
        {
            null => true,
            WaitForSeconds => Time.time >= co.resumeAt,
            Coroutine other => other.done,
            AsyncOperation op => op.isDone,
            _ => true
        };

        static void Step(Coroutine co)
        {
            while (!co.done)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    if (co.stack.Count == 0) { co.done = true; return; }
                    continue;
                }
                object y = top.Current;
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                co.wait = y;
                co.steppedFrame = frame;
                if (y is WaitForSeconds w) co.resumeAt = Time.time + w.seconds;
                return;
            }
        }

        static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) DestroyNow(o);
            }
        }

        static void DestroyNow(Object o)
        {
            o.destroyQueued = false;
            if (o.destroyed) return;
            switch (o)
            {
                case GameObject g:
                    if (g.activeInHierarchy) { g.activeFlag = false; Sync(g); g.activeFlag = true; }
                    foreach (var x in new List<GameObject>(Walk(g, true)))
                        foreach (var c in x.components.ToArray())
                            if (c is Behaviour b && b.awoken && !b.destroyed) Call(b, "OnDestroy");
                    if (g.tr.parentT is null) roots.Remove(g); else g.tr.parentT.children.Remove(g.tr);
                    assets.Remove(g);
                    MarkDestroyed(g);
                    break;
                case Transform:
                    Debug.LogError("Destroying the transform component is not allowed.");
                    break;
                case Component c:
                    if (c is Behaviour cb)
                    {
                        if (cb.live) { cb.live = false; Call(cb, "OnDisable"); }
                        if (cb.awoken) Call(cb, "OnDestroy");
                    }
                    c.go?.components.Remove(c);
                    Forget(c);
                    break;
                default:
                    o.destroyed = true;
                    break;
            }
        }

        static void MarkDestroyed(GameObject g)
        {
            foreach (var x in Walk(g, true))
            {
                x.destroyed = true;
                foreach (var c in x.components) Forget(c);
            }
        }

        static void Forget(Component c)
        {
            c.destroyed = true;
            if (c is Behaviour b) b.live = false;
            if (c is MonoBehaviour mb) { StopCoroutines(mb); invokes.RemoveAll(i => i.owner == mb); }
        }
    }
}
