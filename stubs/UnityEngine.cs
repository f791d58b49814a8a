// Stand-in for UnityEngine (core, Events, EventSystems): the object hierarchy, components, time
// and keys that the plugin calls, kept in memory. Nothing is drawn and there is no layout pass;
// the host (example/) advances time, presses keys, calls the Unity messages and ends each frame.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Destroy queues objects until the host calls EndOfFrame. From then on, the == operator makes
    /// a destroyed object compare equal to null. Unity messages reach a MonoBehaviour through Send,
    /// which AddComponent, SetActive and destruction call by reflection.
    /// </summary>
    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, RightShift, LeftShift
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero { get { return new Vector2(0, 0); } }
        public static Vector2 one { get { return new Vector2(1, 1); } }
        public static Vector2 operator +(Vector2 a, Vector2 b) { return new Vector2(a.x + b.x, a.y + b.y); }
        public static Vector2 operator -(Vector2 a, Vector2 b) { return new Vector2(a.x - b.x, a.y - b.y); }
        public static Vector2 operator /(Vector2 a, float d) { return new Vector2(a.x / d, a.y / d); }
        public override string ToString() { return "(" + x + ", " + y + ")"; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero { get { return new Vector3(0, 0, 0); } }
        public float sqrMagnitude { get { return x * x + y * y + z * z; } }
        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        /// <summary>
        /// Compares exactly, while Unity treats vectors closer than about 1e-5 as equal.
        /// </summary>
        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object other) { return other is Vector3 && this == (Vector3)other; }
        public override int GetHashCode() { return x.GetHashCode() ^ y.GetHashCode() ^ z.GetHashCode(); }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white { get { return new Color(1, 1, 1, 1); } }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static float Min(float a, float b) { return Math.Min(a, b); }
        public static int Clamp(int value, int min, int max) { return Math.Max(min, Math.Min(max, value)); }
        /// <summary>
        /// Near zero this needs a gap of at least 1e-6, while Unity's tolerance shrinks with the
        /// values: 0 and 5e-7 count as equal here but not in Unity.
        /// </summary>
        public static bool Approximately(float a, float b) { return Math.Abs(a - b) < 1e-6f * Math.Max(1f, Math.Max(Math.Abs(a), Math.Abs(b))); }
        public static int FloorToInt(float value) { return (int)Math.Floor(value); }
        public static int RoundToInt(float value) { return (int)Math.Round(value, MidpointRounding.ToEven); }
    }

    /// <summary>Advanced by the host's frame loop.</summary>
    public static class Time
    {
        public static float time, unscaledTime, deltaTime, unscaledDeltaTime;
    }

    /// <summary>The host fills Pressed with the keys that go down this frame and Held with those held.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>(), Held = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) { return Pressed.Contains(key); }
        public static bool GetKey(KeyCode key) { return Held.Contains(key) || Pressed.Contains(key); }
    }

    public static class Debug
    {
        public static void Log(object message) { Console.WriteLine("[Info] " + message); }
        public static void LogWarning(object message) { Console.WriteLine("[Warning] " + message); }
    }

    public class Object
    {
        public string name;
        internal bool destroyed;
        static readonly List<Object> doomed = new List<Object>();

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed, bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return o != null; }
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        /// <summary>Takes effect at the end of the frame (EndOfFrame).</summary>
        public static void Destroy(Object target) { if (!ReferenceEquals(target, null)) doomed.Add(target); }

        /// <summary>Called by the host after each frame.</summary>
        public static void EndOfFrame()
        {
            var now = doomed.ToList();
            doomed.Clear();
            foreach (Object target in now)
            {
                if (target.destroyed) continue;
                // Destroying here sends only OnDestroy, while Unity first sends OnDisable to an
                // enabled behaviour on an active object.
                if (target is GameObject) ((GameObject)target).Kill();
                else if (target is Component) ((Component)target).gameObject.RemoveComponent((Component)target);
                else target.destroyed = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject root in GameObject.Roots.ToList())
                foreach (Component found in root.GetComponentsInChildren(typeof(T), false))
                    return (T)(Object)found;
            return null;
        }
    }

    public class Material : Object { }

    public class GameObject : Object
    {
        /// <summary>Objects without a parent; the host's scene.</summary>
        public static readonly List<GameObject> Roots = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name, params Type[] types)
        {
            this.name = name;
            Transform own = types.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            own.gameObject = this;
            components.Add(own);
            Roots.Add(this);
            foreach (Type type in types) if (type != typeof(RectTransform) && type != typeof(Transform)) AddComponent(type);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public GameObject gameObject { get { return this; } }
        public bool activeSelf { get { return active; } }
        public bool activeInHierarchy { get { return active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        /// <summary>
        /// Awake is sent only by AddComponent on an active object. A component added while its
        /// object is inactive never gets Awake here, unlike Unity, which runs it on first
        /// activation.
        /// </summary>
        public void SetActive(bool value)
        {
            if (active == value) return;
            bool before = activeInHierarchy;
            active = value;
            if (before != activeInHierarchy) Broadcast(activeInHierarchy ? "OnEnable" : "OnDisable");
        }

        void Broadcast(string message)
        {
            foreach (Component component in GetComponentsInChildren(typeof(MonoBehaviour), true))
                if (component.gameObject.activeSelf) ((MonoBehaviour)component).Send(message);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            var behaviour = component as MonoBehaviour;
            if (behaviour != null && activeInHierarchy) { behaviour.Send("Awake"); behaviour.Send("OnEnable"); }
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            if (component is MonoBehaviour) ((MonoBehaviour)component).Send("OnDestroy");
            components.Remove(component);
            component.destroyed = true;
        }

        internal void Kill()
        {
            for (int i = transform.childCount - 1; i >= 0; i--) transform.GetChild(i).gameObject.Kill();
            foreach (Component component in components.ToList()) if (component is MonoBehaviour) ((MonoBehaviour)component).Send("OnDestroy");
            foreach (Component component in components) component.destroyed = true;
            destroyed = true;
            if (transform.parent != null) transform.parent.children.Remove(transform);
            Roots.Remove(this);
        }

        public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
        public Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren(typeof(T), includeInactive).Cast<T>().ToArray(); }

        public Component[] GetComponentsInChildren(Type type, bool includeInactive = false)
        {
            var found = new List<Component>();
            Collect(type, includeInactive, found);
            return found.ToArray();
        }

        void Collect(Type type, bool includeInactive, List<Component> found)
        {
            if (destroyed || (!includeInactive && !activeInHierarchy)) return;
            found.AddRange(components.Where(type.IsInstanceOfType));
            foreach (Transform child in transform.children.ToList()) child.gameObject.Collect(type, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform at = transform; at != null; at = at.parent)
            {
                Component found = at.gameObject.GetComponent(typeof(T));
                if (found != null) return (T)(object)found;
            }
            return default(T);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
        public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
        public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
        public Component AddComponent(Type type) { return gameObject.AddComponent(type); }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain field: setting it sends neither OnEnable nor OnDisable, unlike Unity.
        /// </summary>
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>Calls a Unity message (Awake, OnEnable, Update, OnDestroy …) when the class has it.</summary>
        public void Send(string message)
        {
            for (Type type = GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // An exception thrown by a message escapes wrapped in TargetInvocationException
                // and stops the caller, whereas Unity logs it and carries on.
                if (method != null) { method.Invoke(this, null); return; }
            }
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// A plain value per object that parenting never offsets, and SetParent ignores
        /// worldPositionStays, while Unity derives world position through the hierarchy.
        /// </summary>
        public Vector3 position;
        public Vector3 localScale = new Vector3(1, 1, 1);
        public int childCount { get { return children.Count; } }
        public Transform GetChild(int index) { return children[index]; }
        /// <summary>
        /// Matches a direct child's name only, while Unity's Find also takes a slash-separated
        /// path.
        /// </summary>
        public Transform Find(string childName) { return children.FirstOrDefault(child => child.gameObject.name == childName); }
        public void SetAsLastSibling() { if (parent != null) { parent.children.Remove(this); parent.children.Add(this); } }

        public void SetParent(Transform newParent, bool worldPositionStays = true)
        {
            if (parent != null) parent.children.Remove(this); else GameObject.Roots.Remove(gameObject);
            parent = newParent;
            if (parent != null) parent.children.Add(this); else GameObject.Roots.Add(gameObject);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot = new Vector2(0.5f, 0.5f), anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// Built from sizeDelta and pivot alone, so stretched anchors add nothing, unlike Unity.
        /// With sizeDelta (200, 100) and pivot (0.5, 0.5), x is −100 and y is −50, with a size of
        /// 200 by 100.
        /// </summary>
        public Rect rect { get { return new Rect(-pivot.x * sizeDelta.x, -pivot.y * sizeDelta.y, sizeDelta.x, sizeDelta.y); } }

        /// <summary>Bottom-left, top-left, top-right, bottom-right, from position, pivot, size and scale.</summary>
        public void GetWorldCorners(Vector3[] corners)
        {
            float width = sizeDelta.x * localScale.x, height = sizeDelta.y * localScale.y;
            float left = position.x - pivot.x * width, bottom = position.y - pivot.y * height;
            corners[0] = new Vector3(left, bottom, position.z);
            corners[1] = new Vector3(left, bottom + height, position.z);
            corners[2] = new Vector3(left + width, bottom + height, position.z);
            corners[3] = new Vector3(left + width, bottom, position.z);
        }
    }

    public class Canvas : Behaviour
    {
        public float scaleFactor = 1f;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { listeners.Add(call); }
        public void Invoke() { foreach (UnityAction call in listeners.ToList()) call(); }
    }

    public class UnityEvent<T0>
    {
        readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { listeners.Add(call); }
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToList()) call(arg0); }
    }
}

namespace UnityEngine.EventSystems
{
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left, Right, Middle }
        public InputButton button;
        public Vector2 delta;
    }

    public interface IPointerClickHandler { void OnPointerClick(PointerEventData eventData); }

    public enum EventTriggerType { PointerEnter, PointerExit, PointerDown, PointerUp, PointerClick, Drag, Drop, Scroll, BeginDrag, EndDrag }

    public class EventTrigger : MonoBehaviour
    {
        public class TriggerEvent : UnityEngine.Events.UnityEvent<BaseEventData> { }
        public class Entry
        {
            public EventTriggerType eventID;
            public TriggerEvent callback = new TriggerEvent();
        }
        public List<Entry> triggers = new List<Entry>();
    }
}
