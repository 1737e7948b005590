// Stand-in for the Unity engine core module (UnityEngine.CoreModule): objects, game objects,
// components, transforms, behaviours with their messages and coroutines, the math types, Time,
// Random, Debug, Application, Resources and JsonUtility, plus EngineLoop, the stand-in frame
// driver that takes the place of the native player loop. Not Unity's code; written from the
// plug-in's callers and Unity's public API reference.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates the core engine API in managed code. Every object enters one shared registry.
    /// Changes to activation, enabling, parenting and added components run the behaviour messages
    /// at once through a refresh step. The frame driver advances a fixed-step clock and, in each
    /// frame, runs Start, Update, LateUpdate, the coroutines and then the destroys that are due, in
    /// that order. Nothing is rendered, and no clock here reads the wall clock.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    /// <summary>Base of every engine object: instance id, name, destruction and the null rule.</summary>
    public class Object
    {
        static int nextInstanceId;
        internal int instanceId;
        internal bool destroyed;
        internal string m_Name = "";

        public Object() { Register(); }

        internal void Register()
        {
            instanceId = ++nextInstanceId;
            EngineLoop.registry.Add(this);
        }

        public int GetInstanceID() => instanceId;

        public string name
        {
            get => this is Component c ? (c.m_GameObject == null ? "" : c.m_GameObject.m_Name) : m_Name;
            set { if (this is Component c) { if (c.m_GameObject != null) c.m_GameObject.m_Name = value; } else m_Name = value; }
        }

        static bool Alive(Object o) => (object)o != null && !o.destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool aa = Alive(a), bb = Alive(b);
            if (!aa || !bb) return aa == bb;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => Alive(o);
        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;
        public override int GetHashCode() => instanceId;
        public override string ToString() => name + " (" + GetType().FullName + ")";

        public static void Destroy(Object obj) => Destroy(obj, 0f);
        public static void Destroy(Object obj, float t)
        {
            if (!Alive(obj)) return;
            EngineLoop.pendingDestroys.Add((obj, Time.time64 + Math.Max(0f, t)));
        }

        public static void DontDestroyOnLoad(Object target)
        {
            var go = target as GameObject ?? (target as Component)?.gameObject;
            if (go == null) return;
            var root = go.transform.root.gameObject;
            root.sceneHandle = SceneManager.DontDestroyOnLoadHandle;
            EngineLoop.Refresh(root);
        }

        public static T Instantiate<T>(T original) where T : Object => (T)EngineLoop.Clone(original, null, false, null, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, false, null, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)EngineLoop.Clone(original, parent, worldPositionStays, null, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object => (T)EngineLoop.Clone(original, null, true, position, rotation);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object => (T)EngineLoop.Clone(original, parent, true, position, rotation);

        public static T FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            EngineLoop.Live().OfType<T>().Where(o => EngineLoop.InSceneSearch(o, includeInactive)).ToArray();
    }

    /// <summary>A node of the scene graph: a transform and a list of components.</summary>
    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        internal bool m_Active = true;
        internal int sceneHandle;
        public int layer;
        string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            m_Name = name;
            sceneHandle = SceneManager.ActiveHandle;
            EngineLoop.gameObjects.Add(this);
            Attach(components.Any(t => typeof(RectTransform).IsAssignableFrom(t)) ? new RectTransform() : new Transform());
            foreach (var type in components) if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal void Attach(Component component)
        {
            component.m_GameObject = this;
            components.Add(component);
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        /// <summary>
        /// This stub accepts any tag string and turns null into "Untagged". Unity throws when the
        /// tag is not one defined in the project's tag list.
        /// </summary>
        public string tag { get => m_Tag; set => m_Tag = value ?? "Untagged"; }
        public bool activeSelf => m_Active;
        public bool activeInHierarchy
        {
            get
            {
                for (var t = transform; t != null; t = t.m_Parent) if (!t.gameObject.m_Active) return false;
                return !destroyed;
            }
        }
        public Scene scene => SceneManager.SceneOf(transform.root.gameObject.sceneHandle);
        internal bool IsInScene => SceneManager.IsLoadedHandle(transform.root.gameObject.sceneHandle);

        public void SetActive(bool value)
        {
            if (m_Active == value) return;
            m_Active = value;
            EngineLoop.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType))
            {
                if (componentType.IsInstanceOfType(transform)) return null;
                EngineLoop.ReplaceTransform(this, (Transform)Activator.CreateInstance(componentType, true));
                return transform;
            }
            foreach (var required in componentType.GetCustomAttributes<RequireComponent>(true))
                if (required.m_Type0 != null && GetComponent(required.m_Type0) == null) AddComponent(required.m_Type0);
            var component = (Component)Activator.CreateInstance(componentType, true);
            Attach(component);
            EngineLoop.Refresh(component);
            return component;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        internal T[] GetComponents<T>() => components.Where(c => !c.destroyed && c is T).Cast<T>().ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) =>
            EngineLoop.Descendants(this, includeInactive).SelectMany(g => g.GetComponents<T>()).ToArray();
        public T GetComponentInParent<T>() => GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = transform; t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public static GameObject Find(string name) =>
            EngineLoop.Live().OfType<GameObject>().FirstOrDefault(g => g.m_Name == name && g.IsInScene && g.activeInHierarchy);
        public static GameObject FindGameObjectWithTag(string tag) => FindGameObjectsWithTag(tag).FirstOrDefault();
        /// <summary>
        /// A tag that no object carries gives an empty array in this stub. Unity throws when the
        /// tag is not defined in the project's tag list, and gives an empty array only for a
        /// defined tag with no matches.
        /// </summary>
        public static GameObject[] FindGameObjectsWithTag(string tag) =>
            EngineLoop.Live().OfType<GameObject>().Where(g => g.m_Tag == tag && g.IsInScene && g.activeInHierarchy).ToArray();
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;
        public GameObject gameObject => m_GameObject;
        public Transform transform => m_GameObject?.transform;
        public string tag { get => m_GameObject.tag; set => m_GameObject.tag = value; }
        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public T GetComponentInChildren<T>() => m_GameObject.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => m_GameObject.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => m_GameObject.GetComponentInParent<T>(false);
        public T GetComponentInParent<T>(bool includeInactive) => m_GameObject.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        internal bool m_Enabled = true;
        public bool enabled
        {
            get => m_Enabled;
            set { if (m_Enabled == value) return; m_Enabled = value; EngineLoop.Refresh(this); }
        }
    }

    public class YieldInstruction { }
    public class AsyncOperation : YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public class WaitForSecondsRealtime : YieldInstruction
    {
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    /// <summary>A running coroutine: a stack of iterators and what the top one waits for.</summary>
    public sealed class Coroutine : YieldInstruction
    {
        internal MonoBehaviour owner;
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal object waitingFor;
        internal double resumeAt;
        internal int yieldFrame;
        internal bool done;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started, live;
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (m_GameObject == null || !m_GameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            var co = new Coroutine { owner = this };
            co.stack.Push(routine);
            coroutines.Add(co);
            EngineLoop.coroutines.Add(co);
            EngineLoop.Step(co);
            return co;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) EngineLoop.Stop(routine); }
        public void StopAllCoroutines() { foreach (var co in coroutines.ToArray()) EngineLoop.Stop(co); }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type)
        {
            var so = (ScriptableObject)Activator.CreateInstance(type, true);
            EngineLoop.Message(so, "Awake");
            EngineLoop.Message(so, "OnEnable");
            return so;
        }
    }

    /// <summary>Position, rotation and scale relative to the parent, and the children.</summary>
    public class Transform : Component, IEnumerable
    {
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        internal Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get => m_LocalPosition; set => m_LocalPosition = value; }
        public Quaternion localRotation { get => m_LocalRotation; set => m_LocalRotation = value.Normalized(); }
        public Vector3 localScale { get => m_LocalScale; set => m_LocalScale = value; }
        public Vector3 localEulerAngles { get => m_LocalRotation.eulerAngles; set => m_LocalRotation = Quaternion.Euler(value); }
        public Vector3 position
        {
            get => m_Parent == null ? m_LocalPosition : m_Parent.TransformPoint(m_LocalPosition);
            set => m_LocalPosition = m_Parent == null ? value : m_Parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => m_Parent == null ? m_LocalRotation : m_Parent.rotation * m_LocalRotation;
            set => m_LocalRotation = (m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value).Normalized();
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        internal Vector3 lossyScale => m_Parent == null ? m_LocalScale : Vector3.Scale(m_Parent.lossyScale, m_LocalScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Transform parent { get => m_Parent; set => SetParent(value, true); }
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => children.Count;
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true;
            return false;
        }
        public Transform Find(string n)
        {
            var t = this;
            foreach (var part in n.Split('/'))
            {
                t = t.children.FirstOrDefault(c => !c.destroyed && c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == m_Parent) return;
            if (parent != null && parent.IsChildOf(this)) throw new InvalidOperationException("Cannot parent a transform to its own child.");
            Vector3 p = position, s = lossyScale; Quaternion r = rotation;
            if (m_Parent != null)
            {
                gameObject.sceneHandle = root.gameObject.sceneHandle;
                m_Parent.children.Remove(this);
            }
            m_Parent = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = p; rotation = r;
                if (parent != null) { var ps = parent.lossyScale; m_LocalScale = new Vector3(Div(s.x, ps.x), Div(s.y, ps.y), Div(s.z, ps.z)); }
                else m_LocalScale = s;
            }
            EngineLoop.Refresh(gameObject);
        }
        static float Div(float a, float b) => b == 0f ? 0f : a / b;
        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p)
        {
            var local = m_LocalPosition + m_LocalRotation * Vector3.Scale(m_LocalScale, p);
            return m_Parent == null ? local : m_Parent.TransformPoint(local);
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            if (m_Parent != null) p = m_Parent.InverseTransformPoint(p);
            var v = Quaternion.Inverse(m_LocalRotation) * (p - m_LocalPosition);
            return new Vector3(Div(v.x, m_LocalScale.x), Div(v.y, m_LocalScale.y), Div(v.z, m_LocalScale.z));
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var local = m_LocalRotation * Vector3.Scale(m_LocalScale, v);
            return m_Parent == null ? local : m_Parent.TransformVector(local);
        }
    }

    /// <summary>A transform with a layout rect: the pivot sits at anchoredPosition from the anchors' reference point.</summary>
    public sealed class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }
        [SerializeField] Vector2 m_AnchorMin = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_AnchorMax = new Vector2(0.5f, 0.5f);
        [SerializeField] Vector2 m_SizeDelta = new Vector2(100f, 100f);
        [SerializeField] Vector2 m_Pivot = new Vector2(0.5f, 0.5f);

        Rect ParentRect => m_Parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f);
        Vector2 ReferencePoint
        {
            get
            {
                var pr = ParentRect;
                var anchor = new Vector2(Mathf.LerpUnclamped(m_AnchorMin.x, m_AnchorMax.x, m_Pivot.x), Mathf.LerpUnclamped(m_AnchorMin.y, m_AnchorMax.y, m_Pivot.y));
                return pr.position + Vector2.Scale(pr.size, anchor);
            }
        }
        public Vector2 anchorMin { get => m_AnchorMin; set { var a = anchoredPosition; m_AnchorMin = value; anchoredPosition = a; } }
        public Vector2 anchorMax { get => m_AnchorMax; set { var a = anchoredPosition; m_AnchorMax = value; anchoredPosition = a; } }
        public Vector2 pivot { get => m_Pivot; set { var a = anchoredPosition; m_Pivot = value; anchoredPosition = a; } }
        public Vector2 sizeDelta { get => m_SizeDelta; set => m_SizeDelta = value; }
        public Vector2 anchoredPosition
        {
            // The stub stores only localPosition and derives anchoredPosition from it on each
            // read. Resizing a parent RectTransform therefore keeps the child's localPosition and
            // shifts its anchoredPosition. Unity keeps anchoredPosition and moves the child with
            // its anchors. For example, widening the parent from 0 to 200 with the child's anchors
            // and pivot at 0.5 moves the reference point to 0 from 0 here, but with the anchors at
            // (1, 0.5) it moves from 0 to 100, so anchoredPosition drops by 100.
            get => new Vector2(m_LocalPosition.x, m_LocalPosition.y) - ReferencePoint;
            set { var p = ReferencePoint + value; m_LocalPosition = new Vector3(p.x, p.y, m_LocalPosition.z); }
        }
        public Rect rect
        {
            get
            {
                var size = m_SizeDelta + Vector2.Scale(ParentRect.size, m_AnchorMax - m_AnchorMin);
                return new Rect(-m_Pivot.x * size.x, -m_Pivot.y * size.y, size.x, size.y);
            }
        }
        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            int i = (int)axis;
            var d = m_SizeDelta;
            d[i] = size - ParentRect.size[i] * (m_AnchorMax[i] - m_AnchorMin[i]);
            m_SizeDelta = d;
        }
        public void GetLocalCorners(Vector3[] fourCornersArray)
        {
            var r = rect;
            fourCornersArray[0] = new Vector3(r.xMin, r.yMin, 0f);
            fourCornersArray[1] = new Vector3(r.xMin, r.yMax, 0f);
            fourCornersArray[2] = new Vector3(r.xMax, r.yMax, 0f);
            fourCornersArray[3] = new Vector3(r.xMax, r.yMin, 0f);
        }
        public void GetWorldCorners(Vector3[] fourCornersArray)
        {
            GetLocalCorners(fourCornersArray);
            for (int i = 0; i < 4; i++) fourCornersArray[i] = TransformPoint(fourCornersArray[i]);
        }
    }

    public enum TextureFormat { RGBA32 = 4 }

    public static class Time
    {
        internal static double time64, realtime;
        public static float deltaTime { get; internal set; }
        /// <summary>
        /// This is always equal to deltaTime, because this stub has no time scale. In Unity,
        /// unscaledDeltaTime ignores Time.timeScale while deltaTime is multiplied by it.
        /// </summary>
        public static float unscaledDeltaTime => deltaTime;
        public static float time => (float)time64;
        /// <summary>
        /// Frame adds each frame's deltaTime to this value, so it is a simulated clock that can run
        /// faster or slower than real time. WaitForSecondsRealtime waits on this same simulated
        /// time. In Unity it follows the wall clock regardless of frames.
        /// </summary>
        public static float realtimeSinceStartup => (float)realtime;
        public static double realtimeSinceStartupAsDouble => realtime;
        public static int frameCount { get; internal set; }
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine(message?.ToString() ?? "Null");
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }

    public static class Application
    {
        // Settable so the stand-in host can place the game's folders.
        public static string persistentDataPath { get; set; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandInHost", "Saves");
        public static string dataPath { get; set; } =
            System.IO.Path.Combine(System.IO.Path.GetTempPath(), "StandInHost", "Game_Data");
        public static bool isFocused { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>Every live object: scene objects, inactive ones, prefab assets and scriptable objects.</summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineLoop.Live().OfType<T>().ToArray();
    }

    public static class Random
    {
        /// <summary>
        /// The seed is fixed at 0 and is restored by EngineLoop.Reset, so every run and every reset
        /// yields the same sequence. Unity seeds its generator with a varying value at startup.
        /// </summary>
        static System.Random rng = new System.Random(0);
        internal static void Reseed() => rng = new System.Random(0);
        public static float value => (float)rng.NextDouble();
        public static int Range(int minInclusive, int maxExclusive) => maxExclusive <= minInclusive ? minInclusive : rng.Next(minInclusive, maxExclusive);
        /// <summary>
        /// NextDouble returns values below 1, so maxInclusive is never returned here. For example,
        /// Range(0f, 1f) gives values in [0, 1). Unity documents both ends of the float range as
        /// inclusive, and Random.value as inclusive of 1 as well.
        /// </summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (float)rng.NextDouble() * (maxInclusive - minInclusive);
        public static Vector3 insideUnitSphere
        {
            get { Vector3 v; do v = new Vector3(Range(-1f, 1f), Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
        public static Vector2 insideUnitCircle
        {
            get { Vector2 v; do v = new Vector2(Range(-1f, 1f), Range(-1f, 1f)); while (v.sqrMagnitude > 1f); return v; }
        }
    }

    public static class Mathf
    {
        public const float Deg2Rad = (float)Math.PI / 180f;
        public const float Rad2Deg = 180f / (float)Math.PI;
        public static float Abs(float f) => Math.Abs(f);
        public static int Abs(int v) => Math.Abs(v);
        public static float Min(float a, float b) => a < b ? a : b;
        public static int Min(int a, int b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
        public static float Sqrt(float f) => (float)Math.Sqrt(f);
        public static float Sin(float f) => (float)Math.Sin(f);
        public static float Cos(float f) => (float)Math.Cos(f);
        public static float Asin(float f) => (float)Math.Asin(f);
        public static float Acos(float f) => (float)Math.Acos(f);
        public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
        public static int RoundToInt(float f) => (int)Math.Round(f, MidpointRounding.ToEven);
    }

    [Serializable]
    public struct Vector2 : IEquatable<Vector2>
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 up => new Vector2(0f, 1f);
        public float this[int i] { get => i == 0 ? x : y; set { if (i == 0) x = value; else y = value; } }
        public float sqrMagnitude => x * x + y * y;
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public bool Equals(Vector2 other) => x == other.x && y == other.y;
        public override bool Equals(object other) => other is Vector2 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
    }

    [Serializable]
    public struct Vector3 : IEquatable<Vector3>
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 down => new Vector3(0f, -1f, 0f);
        public static Vector3 left => new Vector3(-1f, 0f, 0f);
        public static Vector3 right => new Vector3(1f, 0f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public static Vector3 back => new Vector3(0f, 0f, -1f);
        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set { if (i == 0) x = value; else if (i == 1) y = value; else z = value; }
        }
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => Mathf.Sqrt(sqrMagnitude);
        public Vector3 normalized => Normalize(this);
        public static Vector3 Normalize(Vector3 v) { float m = v.magnitude; return m > 1e-5f ? v / m : zero; }
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return a + (b - a) * t; }
        public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
        {
            var d = target - current; float m = d.magnitude;
            return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
        }
        public static float Angle(Vector3 from, Vector3 to)
        {
            float denom = Mathf.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
            if (denom < 1e-15f) return 0f;
            return (float)Math.Acos(Mathf.Clamp(Dot(from, to) / denom, -1f, 1f)) * Mathf.Rad2Deg;
        }
        public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
        public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3 v && Equals(v);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
    }

    [Serializable]
    public struct Quaternion : IEquatable<Quaternion>
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        public static Quaternion AngleAxis(float angle, Vector3 axis)
        {
            axis = axis.normalized;
            float half = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(half);
            return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
        }
        /// <summary>Unity's order: z about forward, then x about right, then y about up.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
        public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

        public Vector3 eulerAngles
        {
            get
            {
                var q = Normalized();
                float sinX = 2f * (q.w * q.x - q.y * q.z);
                float ex, ey, ez;
                if (Math.Abs(sinX) >= 0.99999f)
                {
                    ex = Math.Sign(sinX) * 90f;
                    ey = Mathf.Atan2(2f * (q.w * q.y - q.x * q.z), 1f - 2f * (q.y * q.y + q.z * q.z)) * Mathf.Rad2Deg;
                    ez = 0f;
                }
                else
                {
                    ex = Mathf.Asin(sinX) * Mathf.Rad2Deg;
                    ey = Mathf.Atan2(2f * (q.w * q.y + q.x * q.z), 1f - 2f * (q.x * q.x + q.y * q.y)) * Mathf.Rad2Deg;
                    ez = Mathf.Atan2(2f * (q.w * q.z + q.x * q.y), 1f - 2f * (q.x * q.x + q.z * q.z)) * Mathf.Rad2Deg;
                }
                return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
            }
            set => this = Euler(value);
        }
        static float Wrap(float a) { a %= 360f; if (a < 0f) a += 360f; return a >= 359.9999f ? 0f : a; }

        internal Quaternion Normalized()
        {
            float m = Mathf.Sqrt(x * x + y * y + z * z + w * w);
            return m < 1e-9f ? identity : new Quaternion(x / m, y / m, z / m, w / m);
        }
        public static Quaternion Inverse(Quaternion q)
        {
            float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w;
            return n < 1e-12f ? identity : new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n);
        }
        public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
        public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            var f = forward.normalized;
            // A zero forward vector silently gives identity in this stub. Unity also returns
            // identity, but first logs that the look rotation viewing vector is zero.
            if (f.sqrMagnitude < 1e-10f) return identity;
            var r = Vector3.Cross(upwards, f);
            if (r.sqrMagnitude < 1e-10f) r = Vector3.Cross(Math.Abs(f.y) < 0.9f ? Vector3.up : Vector3.forward, f);
            r = r.normalized;
            var u = Vector3.Cross(f, r);
            // Columns of the rotation matrix are r, u, f.
            float m00 = r.x, m01 = u.x, m02 = f.x, m10 = r.y, m11 = u.y, m12 = f.y, m20 = r.z, m21 = u.z, m22 = f.z;
            float trace = m00 + m11 + m22;
            Quaternion q;
            if (trace > 0f)
            {
                float s = Mathf.Sqrt(trace + 1f) * 2f;
                q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25f * s);
            }
            else if (m00 > m11 && m00 > m22)
            {
                float s = Mathf.Sqrt(1f + m00 - m11 - m22) * 2f;
                q = new Quaternion(0.25f * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s);
            }
            else if (m11 > m22)
            {
                float s = Mathf.Sqrt(1f + m11 - m00 - m22) * 2f;
                q = new Quaternion((m01 + m10) / s, 0.25f * s, (m12 + m21) / s, (m02 - m20) / s);
            }
            else
            {
                float s = Mathf.Sqrt(1f + m22 - m00 - m11) * 2f;
                q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25f * s, (m10 - m01) / s);
            }
            return q.Normalized();
        }
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
            a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
            a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
            a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
            a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            var u = new Vector3(q.x, q.y, q.z);
            var t = 2f * Vector3.Cross(u, v);
            return v + q.w * t + Vector3.Cross(u, t);
        }
        public static bool operator ==(Quaternion a, Quaternion b) => Dot(a, b) > 0.999999f;
        public static bool operator !=(Quaternion a, Quaternion b) => !(a == b);
        public bool Equals(Quaternion other) => x == other.x && y == other.y && z == other.z && w == other.w;
        public override bool Equals(object other) => other is Quaternion q && Equals(q);
        public override int GetHashCode() => HashCode.Combine(x, y, z, w);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
    }

    [Serializable]
    public struct Color : IEquatable<Color>
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color white => new Color(1f, 1f, 1f, 1f);
        /// <summary>
        /// Equality here is exact and per channel, so two colours that differ by float rounding
        /// compare unequal. Unity's Color == compares approximately, as Vector4 does, with a small
        /// epsilon.
        /// </summary>
        public static bool operator ==(Color x, Color y) => x.Equals(y);
        public static bool operator !=(Color x, Color y) => !x.Equals(y);
        public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
        public override bool Equals(object other) => other is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(r, g, b, a);
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
    }

    [Serializable]
    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }
        public Vector2 position { get => new Vector2(x, y); set { x = value.x; y = value.y; } }
        public Vector2 size { get => new Vector2(width, height); set { width = value.x; height = value.y; } }
        public Vector2 center => new Vector2(x + width / 2f, y + height / 2f);
        public Vector2 min => new Vector2(xMin, yMin);
        public Vector2 max => new Vector2(xMax, yMax);
        public float xMin => Math.Min(x, x + width);
        public float yMin => Math.Min(y, y + height);
        public float xMax => Math.Max(x, x + width);
        public float yMax => Math.Max(y, y + height);
        public bool Contains(Vector2 p) => p.x >= xMin && p.x < xMax && p.y >= yMin && p.y < yMax;
        public override string ToString() => string.Format(System.Globalization.CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
    }

    [Serializable]
    public struct Bounds
    {
        public Vector3 m_Center, m_Extents;
        public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5f; }
        public Vector3 center { get => m_Center; set => m_Center = value; }
        public Vector3 size { get => m_Extents * 2f; set => m_Extents = value * 0.5f; }
        public Vector3 extents { get => m_Extents; set => m_Extents = value; }
        public Vector3 min { get => m_Center - m_Extents; set => SetMinMax(value, max); }
        public Vector3 max { get => m_Center + m_Extents; set => SetMinMax(min, value); }
        public void SetMinMax(Vector3 min, Vector3 max) { m_Extents = (max - min) * 0.5f; m_Center = min + m_Extents; }
        public bool Contains(Vector3 p)
        {
            Vector3 lo = min, hi = max;
            return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z;
        }
        public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
        public Vector3 ClosestPoint(Vector3 p) => Vector3.Max(min, Vector3.Min(max, p));
        public float SqrDistance(Vector3 p) => (ClosestPoint(p) - p).sqrMagnitude;
        /// <summary>Slab test; the distance is 0 when the ray starts inside.</summary>
        public bool IntersectRay(Ray ray, out float distance)
        {
            distance = 0f;
            float tmin = 0f, tmax = float.PositiveInfinity;
            Vector3 lo = min, hi = max, o = ray.origin, d = ray.direction;
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-12f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                if (t1 > t2) (t1, t2) = (t2, t1);
                tmin = Math.Max(tmin, t1); tmax = Math.Min(tmax, t2);
                if (tmin > tmax) return false;
            }
            distance = tmin;
            return true;
        }
        public static bool operator ==(Bounds a, Bounds b) => a.m_Center == b.m_Center && a.m_Extents == b.m_Extents;
        public static bool operator !=(Bounds a, Bounds b) => !(a == b);
        public override bool Equals(object other) => other is Bounds b && this == b;
        public override int GetHashCode() => HashCode.Combine(m_Center, m_Extents);
        public override string ToString() => "Center: " + m_Center + ", Extents: " + m_Extents;
    }

    public struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
    }

    /// <summary>Key frames evaluated by linear interpolation, clamped at the ends.</summary>
    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] m_Keys;
        public AnimationCurve() { m_Keys = Array.Empty<Keyframe>(); }
        public AnimationCurve(params Keyframe[] keys) { m_Keys = (keys ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = (value ?? Array.Empty<Keyframe>()).OrderBy(k => k.time).ToArray(); }
        /// <summary>
        /// The stub draws straight lines between neighbouring keys. With keys (0, 0) and (1, 10),
        /// Evaluate(0.25f) gives 2.5. Unity evaluates each segment as a cubic Hermite curve shaped
        /// by the keys' in and out tangents, so values between keys differ unless those tangents
        /// make the segment straight. Keyframe here carries no tangents at all.
        /// </summary>
        public float Evaluate(float time)
        {
            if (m_Keys.Length == 0) return 0f;
            if (time <= m_Keys[0].time) return m_Keys[0].value;
            for (int i = 1; i < m_Keys.Length; i++)
            {
                var a = m_Keys[i - 1]; var b = m_Keys[i];
                if (time <= b.time) return b.time == a.time ? b.value : a.value + (b.value - a.value) * (time - a.time) / (b.time - a.time);
            }
            return m_Keys[m_Keys.Length - 1].value;
        }
    }

    [Serializable]
    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    /// <summary>Unity's JSON for plain data: public fields (and [SerializeField] private ones) of serialisable types.</summary>
    public static class JsonUtility
    {
        static readonly System.Text.Json.JsonSerializerOptions options = new System.Text.Json.JsonSerializerOptions
        {
            IncludeFields = true,
            // Quotes inside strings are written as \" and other characters as they are, like Unity.
            Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            TypeInfoResolver = new System.Text.Json.Serialization.Metadata.DefaultJsonTypeInfoResolver { Modifiers = { UnityFieldsOnly } },
        };

        static void UnityFieldsOnly(System.Text.Json.Serialization.Metadata.JsonTypeInfo info)
        {
            if (info.Kind != System.Text.Json.Serialization.Metadata.JsonTypeInfoKind.Object) return;
            for (int i = info.Properties.Count - 1; i >= 0; i--)
            {
                var field = info.Properties[i].AttributeProvider as FieldInfo;
                if (field == null || field.IsDefined(typeof(NonSerializedAttribute), false) || !EngineLoop.SerializableType(field.FieldType) || typeof(Object).IsAssignableFrom(field.FieldType))
                    info.Properties.RemoveAt(i);
            }
            for (var t = info.Type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var field in t.GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetCustomAttribute<SerializeField>() == null || field.IsDefined(typeof(NonSerializedAttribute), false) || !EngineLoop.SerializableType(field.FieldType)) continue;
                    var p = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
                    var f = field;
                    p.Get = o => f.GetValue(o);
                    p.Set = (o, v) => f.SetValue(o, v);
                    info.Properties.Add(p);
                }
        }

        public static string ToJson(object obj) => obj == null ? "" : System.Text.Json.JsonSerializer.Serialize(obj, obj.GetType(), options);
        public static T FromJson<T>(string json) => (T)FromJson(json, typeof(T));
        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json)) return null;
            return System.Text.Json.JsonSerializer.Deserialize(json, type, options);
        }
    }

    /// <summary>
    /// Stand-in frame driver: the native player loop's part. Frame advances the deterministic clock
    /// and runs Start, Update, LateUpdate, coroutines and the pending destroys. MakeAsset turns a
    /// hierarchy into a prefab asset; Reset destroys every object for a fresh world.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Object> registry = new List<Object>();
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<(Object obj, double at)> pendingDestroys = new List<(Object, double)>();
        static readonly List<Coroutine> endOfFrame = new List<Coroutine>();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();
        static bool pruneNeeded;

        /// <summary>Runs one frame of deltaTime seconds (scaled by Time.timeScale for Time.deltaTime).</summary>
        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = deltaTime;
            Time.time64 += deltaTime;
            Time.realtime += deltaTime;

            RunStarts();
            foreach (var b in Behaviours()) if (b.live && b.started) Message(b, "Update");
            UnityEngine.AI.NavMeshAgent.MoveAll(Time.deltaTime);
            foreach (var b in Behaviours()) if (b.live && b.started) Message(b, "LateUpdate");

            // Coroutines that yielded null or a real-time wait resume here, after every
            // LateUpdate. Unity resumes them after Update and before LateUpdate. yieldFrame skips
            // coroutines that yielded during this same frame, for example ones started in Start or
            // Update. This means they first resume on the next Frame.
            foreach (var co in coroutines.ToArray())
            {
                if (co.done || co.yieldFrame >= Time.frameCount || co.waitingFor is WaitForEndOfFrame) continue;
                if (Ready(co)) Step(co);
            }
            // WaitForEndOfFrame coroutines run right after the other coroutines. Nothing is
            // rendered between them. In Unity they resume after rendering has finished for the
            // frame.
            var batch = endOfFrame.ToArray();
            endOfFrame.Clear();
            foreach (var co in batch) if (!co.done) Step(co);
            ProcessDestroys();
        }

        public static void Frames(int count, float deltaTime = 1f / 60f)
        {
            for (int i = 0; i < count; i++) Frame(deltaTime);
        }

        /// <summary>
        /// Moves a root hierarchy out of the scene into the assets, as a prefab. Asset objects get no
        /// messages, are not found by scene searches (FindObjectsOfType, GameObject.Find), are seen by
        /// Resources.FindObjectsOfTypeAll, and Instantiate of them gives scene objects. Call it
        /// before adding components, so no Awake runs on the prefab itself.
        /// </summary>
        public static GameObject MakeAsset(GameObject gameObject)
        {
            gameObject.transform.SetParent(null, true);
            gameObject.sceneHandle = 0;
            Refresh(gameObject);
            return gameObject;
        }

        /// <summary>
        /// Destroys every object (scene objects, persistent ones and assets) for a fresh world. The clock
        /// (frameCount, time, realtimeSinceStartup) keeps running, as Unity's never restarts within a process.
        /// </summary>
        public static void Reset()
        {
            foreach (var o in registry.ToArray()) if (!o.destroyed && !(o is Component)) DestroyNow(o);
            foreach (var o in registry.ToArray()) if (!o.destroyed) DestroyNow(o);
            registry.Clear(); gameObjects.Clear(); coroutines.Clear(); pendingDestroys.Clear(); endOfFrame.Clear();
            SceneManager.ResetScenes();
            Random.Reseed();
            RenderTexture.active = null;
            InputSystem.Keyboard.current = new InputSystem.Keyboard();
        }

        internal static IEnumerable<Object> Live()
        {
            Prune();
            return registry.Where(o => !o.destroyed).ToArray();
        }
        static void Prune()
        {
            if (!pruneNeeded) return;
            pruneNeeded = false;
            registry.RemoveAll(o => o.destroyed);
            gameObjects.RemoveAll(o => o.destroyed);
            coroutines.RemoveAll(c => c.done);
        }

        internal static bool InSceneSearch(Object o, bool includeInactive)
        {
            var go = o as GameObject ?? (o as Component)?.m_GameObject;
            if (go == null) return false;
            return go.IsInScene && (includeInactive || go.activeInHierarchy);
        }

        internal static IEnumerable<GameObject> Descendants(GameObject root, bool includeInactive)
        {
            if (root.destroyed || (!includeInactive && !root.activeInHierarchy)) yield break;
            yield return root;
            foreach (var child in root.transform.children.ToArray())
                foreach (var g in Descendants(child.gameObject, includeInactive)) yield return g;
        }

        static MonoBehaviour[] Behaviours() =>
            gameObjects.Where(g => !g.destroyed).SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();

        static void RunStarts()
        {
            bool any = true;
            while (any)
            {
                any = false;
                foreach (var b in Behaviours())
                {
                    if (!b.live || b.started) continue;
                    b.started = true; any = true;
                    if (Message(b, "Start") is IEnumerator routine) b.StartCoroutine(routine);
                }
            }
        }

        /// <summary>Calls a message method (Awake, Start, Update, ...) declared anywhere on the object's type chain.</summary>
        internal static object Message(Object target, string method)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(type, method)] = info;
            }
            if (info == null) return null;
            try { return info.Invoke(target, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            return null;
        }

        /// <summary>Brings behaviours in line with their object: Awake on first activation, OnEnable/OnDisable on change.</summary>
        internal static void Refresh(Object target)
        {
            if (target is GameObject go)
            {
                foreach (var g in Descendants(go, true).ToArray())
                    foreach (var c in g.components.ToArray()) if (c is MonoBehaviour b) RefreshBehaviour(b);
            }
            else if (target is MonoBehaviour b) RefreshBehaviour(b);
        }

        static void RefreshBehaviour(MonoBehaviour b)
        {
            if (b.destroyed || b.m_GameObject == null) return;
            var go = b.m_GameObject;
            bool active = go.activeInHierarchy && go.IsInScene;
            if (active && !b.awoken)
            {
                b.awoken = true;
                Message(b, "Awake");
                if (b.destroyed || !go.activeInHierarchy) return;
            }
            bool shouldLive = active && b.m_Enabled;
            if (shouldLive && !b.live) { b.live = true; Message(b, "OnEnable"); }
            else if (!shouldLive && b.live) { b.live = false; Message(b, "OnDisable"); }
            if (!active) b.StopAllCoroutines();
        }

        internal static void ReplaceTransform(GameObject go, Transform replacement)
        {
            var old = go.transform;
            replacement.m_GameObject = go;
            replacement.m_LocalPosition = old.m_LocalPosition;
            replacement.m_LocalRotation = old.m_LocalRotation;
            replacement.m_LocalScale = old.m_LocalScale;
            replacement.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.children[old.m_Parent.children.IndexOf(old)] = replacement;
            foreach (var child in old.children) { child.m_Parent = replacement; replacement.children.Add(child); }
            go.components[0] = replacement;
            old.destroyed = true;
            pruneNeeded = true;
        }

        // ----- coroutines -----

        static bool Ready(Coroutine co)
        {
            switch (co.waitingFor)
            {
                case WaitForSecondsRealtime _: return Time.realtime >= co.resumeAt;
                case Coroutine inner: return inner.done;
                // Any other yielded object resumes on the next frame. This includes null and an
                // AsyncOperation. Unity keeps a coroutine that yields an AsyncOperation suspended
                // until that operation reports it is done.
                default: return true;
            }
        }

        internal static void Step(Coroutine co)
        {
            while (!co.done && co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); Stop(co); return; }
                if (co.done) return;
                if (!moved)
                {
                    co.stack.Pop();
                    continue;
                }
                var current = top.Current;
                if (current is IEnumerator nested) { co.stack.Push(nested); continue; }
                if (current is Coroutine inner && inner.done) continue;
                co.waitingFor = current;
                co.yieldFrame = Time.frameCount;
                if (current is WaitForSecondsRealtime wr) co.resumeAt = Time.realtime + wr.waitTime;
                else if (current is WaitForEndOfFrame) endOfFrame.Add(co);
                return;
            }
            Finish(co);
        }

        static void Finish(Coroutine co)
        {
            co.done = true;
            co.owner?.coroutines.Remove(co);
            pruneNeeded = true;
        }

        internal static void Stop(Coroutine co)
        {
            if (co.done) return;
            co.stack.Clear();
            Finish(co);
        }

        // ----- destruction -----

        static void ProcessDestroys()
        {
            while (true)
            {
                var due = pendingDestroys.Where(p => p.at <= Time.time64).ToArray();
                if (due.Length == 0) break;
                pendingDestroys.RemoveAll(p => p.at <= Time.time64);
                foreach (var (obj, _) in due) if (!obj.destroyed) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.destroyed) return;
            pruneNeeded = true;
            if (obj is GameObject go)
            {
                var all = Descendants(go, true).ToArray();
                var behaviours = all.SelectMany(g => g.components).OfType<MonoBehaviour>().ToArray();
                foreach (var b in behaviours) if (b.live && !b.destroyed) { b.live = false; Message(b, "OnDisable"); }
                foreach (var b in behaviours) if (b.awoken && !b.destroyed) Message(b, "OnDestroy");
                foreach (var g in all)
                {
                    foreach (var c in g.components) { if (c is MonoBehaviour b) b.StopAllCoroutines(); c.destroyed = true; }
                    g.destroyed = true;
                }
                var t = go.transform;
                if (t.m_Parent != null) { t.m_Parent.children.Remove(t); }
            }
            else if (obj is Transform)
            {
                Debug.LogError("Destroying the transform component is not permitted; destroy the GameObject instead.");
            }
            else if (obj is Component c)
            {
                if (c is MonoBehaviour b)
                {
                    if (b.live) { b.live = false; Message(b, "OnDisable"); }
                    if (b.awoken) Message(b, "OnDestroy");
                    b.StopAllCoroutines();
                }
                c.destroyed = true;
                c.m_GameObject?.components.Remove(c);
            }
            else
            {
                if (obj is ScriptableObject) { Message(obj, "OnDisable"); Message(obj, "OnDestroy"); }
                obj.destroyed = true;
            }
        }

        // ----- instantiation -----

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (!original) throw new ArgumentException("The Object you want to instantiate is null.");
            if (original is GameObject || original is Component)
            {
                var source = original as GameObject ?? ((Component)original).m_GameObject;
                var map = new Dictionary<Object, Object>();
                var copy = CloneHierarchy(source, map);
                copy.m_Name = source.m_Name + "(Clone)";
                copy.sceneHandle = parent != null ? parent.root.gameObject.sceneHandle : SceneManager.ActiveHandle;
                var t = copy.transform;
                foreach (var (from, to) in map.Select(kv => (kv.Key, kv.Value)).ToArray())
                    CopyFields(from, to, map, from is GameObject ? null : StopTypes);
                if (parent != null)
                {
                    if (worldPositionStays && !position.HasValue)
                    {
                        // Keep the original's world pose under the new parent.
                        var sourceT = source.transform;
                        t.m_Parent = parent; parent.children.Add(t);
                        t.position = sourceT.position; t.rotation = sourceT.rotation;
                    }
                    else { t.m_Parent = parent; parent.children.Add(t); }
                }
                else if (!position.HasValue)
                {
                    t.m_LocalPosition = source.transform.position; t.m_LocalRotation = source.transform.rotation;
                }
                if (position.HasValue) { t.position = position.Value; t.rotation = rotation.Value; }
                Refresh(copy);
                return original is GameObject ? copy : map[original];
            }
            if (original is Material material) return new Material(material) { name = material.name + "(Clone)" };
            var clone = Create(original.GetType());
            CopyFields(original, clone, new Dictionary<Object, Object> { [original] = clone }, StopTypes);
            clone.m_Name = original.m_Name + "(Clone)";
            return clone;
        }

        static readonly HashSet<Type> StopTypes = new HashSet<Type> { typeof(Object), typeof(Component), typeof(Behaviour), typeof(MonoBehaviour), typeof(Transform), typeof(ScriptableObject) };

        static Object Create(Type type)
        {
            try { return (Object)Activator.CreateInstance(type, true); }
            catch (MissingMethodException)
            {
                var o = (Object)RuntimeHelpers.GetUninitializedObject(type);
                o.Register();
                return o;
            }
        }

        static GameObject CloneHierarchy(GameObject source, Dictionary<Object, Object> map)
        {
            var copy = new GameObject(source.m_Name) { layer = source.layer, tag = source.tag };
            copy.m_Active = source.m_Active;
            copy.sceneHandle = 0;
            if (source.transform.GetType() != typeof(Transform))
            {
                var t = (Transform)Activator.CreateInstance(source.transform.GetType(), true);
                ReplaceTransform(copy, t);
            }
            var st = source.transform; var ct = copy.transform;
            ct.m_LocalPosition = st.m_LocalPosition; ct.m_LocalRotation = st.m_LocalRotation; ct.m_LocalScale = st.m_LocalScale;
            map[source] = copy;
            map[st] = ct;
            foreach (var c in source.components.Skip(1).ToArray())
            {
                if (c.destroyed) continue;
                var cc = (Component)Create(c.GetType());
                copy.Attach(cc);
                if (c is Behaviour b) ((Behaviour)cc).m_Enabled = b.m_Enabled;
                map[c] = cc;
            }
            foreach (var child in st.children.ToArray())
            {
                if (child.destroyed) continue;
                var cg = CloneHierarchy(child.gameObject, map);
                cg.transform.m_Parent = ct;
                ct.children.Add(cg.transform);
            }
            return copy;
        }

        static void CopyFields(Object from, Object to, Dictionary<Object, Object> map, HashSet<Type> stop)
        {
            if (stop == null) return;
            for (var t = from.GetType(); t != null && !stop.Contains(t); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!SerializedField(f)) continue;
                    var value = CopyValue(f.GetValue(from), f.FieldType, map, 0);
                    if (value != Skip) f.SetValue(to, value);
                }
        }

        static readonly object Skip = new object();

        internal static bool SerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsDefined(typeof(NonSerializedAttribute), false) && !f.Name.Contains('<') &&
            (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null);

        /// <summary>Unity's serialisable field types: primitives, enums, strings, engine objects, [Serializable] types, arrays and lists of these.</summary>
        internal static bool SerializableType(Type type)
        {
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || typeof(Object).IsAssignableFrom(type)) return true;
            if (type.IsArray) return type.GetArrayRank() == 1 && !type.GetElementType().IsArray && SerializableType(type.GetElementType());
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)) return SerializableType(type.GetGenericArguments()[0]);
            if (type.IsInterface || type.IsAbstract || typeof(Delegate).IsAssignableFrom(type)) return false;
            if (type.Namespace != null && type.Namespace.StartsWith("System")) return false;
            return type.IsDefined(typeof(SerializableAttribute), false);
        }

        static object CopyValue(object value, Type declared, Dictionary<Object, Object> map, int depth)
        {
            if (!SerializableType(declared) || depth > 10) return Skip;
            if (value == null) return null;
            if (value is Object o) return map.TryGetValue(o, out var mapped) ? mapped : o;
            var type = value.GetType();
            if (type.IsPrimitive || type.IsEnum || value is string) return value;
            if (value is Array array)
            {
                var et = type.GetElementType();
                var copy = Array.CreateInstance(et, array.Length);
                for (int i = 0; i < array.Length; i++) { var v = CopyValue(array.GetValue(i), et, map, depth + 1); copy.SetValue(v == Skip ? null : v, i); }
                return copy;
            }
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var et = type.GetGenericArguments()[0];
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) { var v = CopyValue(item, et, map, depth + 1); copy.Add(v == Skip ? null : v); }
                return copy;
            }
            object result = type.IsValueType ? value : (type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : RuntimeHelpers.GetUninitializedObject(type));
            for (var t = type; t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsStatic || f.IsLiteral) continue;
                    if (type.IsValueType && (f.FieldType.IsPrimitive || f.FieldType.IsEnum)) continue;
                    if (!SerializedField(f) && !type.IsValueType) continue;
                    var v = CopyValue(f.GetValue(value), f.FieldType, map, depth + 1);
                    if (v != Skip) f.SetValue(result, v);
                }
            return result;
        }
    }
}
