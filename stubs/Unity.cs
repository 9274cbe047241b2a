/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.UI, UnityEngine.EventSystems, TMPro), not
 * Unity itself: only the members the plug-in and the stand-in game call. It has a plain 2D
 * geometry (a parent/child tree of rect transforms, scale, no rotation) in which the world is the
 * screen, and a frame loop that the host drives: Frames.Step advances the game clock and runs
 * Awake once, then Update, then LateUpdate, of every live component.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// RectTransform works out localPosition from its anchors, pivot and the parent's rect on every
    /// read. A parent's resize therefore shifts any child whose anchors differ from the parent's
    /// pivot, and position chains TransformPoint up to the root. Each GameObject registers every
    /// component, its RectTransform included, with Frames, whose list FindObjectsOfType also
    /// searches. Frames calls parameterless instance methods named Awake, Update and LateUpdate by
    /// reflection, and prints an exception from one to the console instead of ending the frame.
    /// </summary>
    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
        public static Vector2 one => new Vector2(1, 1);
        public float sqrMagnitude => x * x + y * y;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
        public override bool Equals(object o) => o is Vector2 v && v == this;
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2})");
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1, 1, 1);
        public static Vector3 forward => new Vector3(0, 0, 1);
        public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public override string ToString() => FormattableString.Invariant($"({x:F2}, {y:F2}, {z:F2})");
    }

    public static class Mathf
    {
        public static float Clamp(float v, float lo, float hi) => v < lo ? lo : (v > hi ? hi : v);
        public static int Clamp(int v, int lo, int hi) => v < lo ? lo : (v > hi ? hi : v);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Abs(float a) => Math.Abs(a);
        public static float Sqrt(float a) => (float)Math.Sqrt(a);
        public static int CeilToInt(float a) => (int)Math.Ceiling(a);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public Vector2 min => new Vector2(x, y);
        public Vector2 size => new Vector2(width, height);
        public Vector2 center => new Vector2(x + width / 2, y + height / 2);
        public bool Contains(Vector2 p) => p.x >= x && p.x < x + width && p.y >= y && p.y < y + height;
        public override string ToString() => FormattableString.Invariant($"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})");
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public enum KeyCode
    {
        None = 0, A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift = 303, LeftShift = 304, RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
    }

    public struct Ray
    {
        public Vector3 origin, direction;
        public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; this.direction = direction; }
        public Vector3 GetPoint(float d) => origin + direction * d;
    }

    public struct Plane
    {
        public Vector3 normal;
        public float distance;
        public Plane(Vector3 inNormal, Vector3 inPoint) { normal = inNormal; distance = -Vector3.Dot(inNormal, inPoint); }
        public bool Raycast(Ray ray, out float enter)
        {
            float d = Vector3.Dot(ray.direction, normal);
            enter = 0;
            if (Math.Abs(d) < 1e-6f) return false;
            enter = -(Vector3.Dot(ray.origin, normal) + distance) / d;
            return enter > 0;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Writable fields here, whereas Unity's Screen.width and Screen.height are read-only
        /// properties that report the real display.
        /// </summary>
        public static int width = 1920, height = 1080;
    }

    /// <summary>The game clock, advanced by the host through Frames.Step only.</summary>
    public static class Time
    {
        public static float unscaledTime, unscaledDeltaTime;
        public static int frameCount;
    }

    public class Object : Il2CppSystem.Object
    {
        public Object() { }
        public Object(IntPtr ptr) : base(ptr) { }
        public virtual string name { get; set; }
        public override string ToString() => name;

        /// <summary>
        /// Frames.All holds only components, so unlike Unity a search for GameObject finds none,
        /// and a component with no GameObject is still returned.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object
            => Frames.All.OfType<T>().Where(c => !(c is Component k) || k.gameObject == null || k.gameObject.activeInHierarchy).ToArray();
    }

    public class GameObject : Object
    {
        readonly List<Component> parts = new List<Component>();
        public readonly RectTransform transform;
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new RectTransform();
            Attach(transform);
        }

        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool on) => active = on;

        void Attach(Component c)
        {
            c.gameObject = this;
            parts.Add(c);
            Frames.Add(c);
        }

        /// <summary>Creates the component through its IntPtr constructor when it has no other.</summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T))) return transform as T;
            var plain = typeof(T).GetConstructor(Type.EmptyTypes);
            var c = plain != null ? (T)plain.Invoke(null)
                : (T)Activator.CreateInstance(typeof(T), Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer());
            Attach(c);
            return c;
        }

        public T GetComponent<T>() => parts.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => parts.OfType<T>().ToArray();
    }

    public class Component : Object
    {
        public Component() { }
        public Component(IntPtr ptr) : base(ptr) { }
        public GameObject gameObject;
        public RectTransform transform => gameObject?.transform;
        public override string name { get => gameObject?.name; set { if (gameObject != null) gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    /// <summary>A place in the tree. Scale but no rotation; a root's parent space is the world.</summary>
    public class Transform : Component
    {
        Transform up;
        readonly List<Transform> children = new List<Transform>();
        protected Vector3 local;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get => up; set => SetParent(value, true); }
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Vector3 forward => Vector3.forward;

        /// <summary>
        /// Only position is kept when worldPositionStays is true; Unity also keeps the world scale
        /// by changing localScale, which this stub leaves alone.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            var at = position;
            up?.children.Remove(this);
            up = p;
            p?.children.Add(this);
            if (worldPositionStays) position = at;
        }

        /// <summary>
        /// Matches direct children by exact name only, while Unity's Find also takes a
        /// slash-separated path.
        /// </summary>
        public Transform Find(string n) => children.FirstOrDefault(c => c.name == n);
        public int GetSiblingIndex() => up == null ? 0 : up.children.IndexOf(this);
        public void SetSiblingIndex(int i)
        {
            if (up == null) return;
            up.children.Remove(this);
            up.children.Insert(Math.Max(0, Math.Min(i, up.children.Count)), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public bool IsChildOf(Transform t)
        {
            for (var p = this; p != null; p = p.up) if (p == t) return true;
            return false;
        }

        public Vector3 position
        {
            get => up != null ? up.TransformPoint(localPosition) : localPosition;
            set => localPosition = up != null ? up.InverseTransformPoint(value) : value;
        }
        public Vector3 TransformPoint(Vector3 p)
        {
            var q = localPosition + Vector3.Scale(localScale, p);
            return up != null ? up.TransformPoint(q) : q;
        }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            var q = (up != null ? up.InverseTransformPoint(w) : w) - localPosition;
            return new Vector3(q.x / localScale.x, q.y / localScale.y, q.z / localScale.z);
        }
        public Vector3 TransformVector(Vector3 v)
        {
            var q = Vector3.Scale(localScale, v);
            return up != null ? up.TransformVector(q) : q;
        }
    }

    /// <summary>
    /// Unity's rect rules: the rect's size is the anchors' share of the parent's size plus
    /// sizeDelta, and its pivot sits at anchoredPosition from the anchors' reference point.
    /// </summary>
    public class RectTransform : Transform
    {
        public Vector2 anchoredPosition, sizeDelta;
        public Vector2 anchorMin = new Vector2(.5f, .5f), anchorMax = new Vector2(.5f, .5f), pivot = new Vector2(.5f, .5f);

        Rect Outer => parent is RectTransform p ? p.rect : default;
        Vector2 Size => Vector2.Scale(anchorMax - anchorMin, Outer.size) + sizeDelta;
        public Rect rect { get { var s = Size; return new Rect(-pivot.x * s.x, -pivot.y * s.y, s.x, s.y); } }

        Vector2 Reference
        {
            get
            {
                var o = Outer;
                var a = anchorMin + Vector2.Scale(anchorMax - anchorMin, pivot);
                return o.min + Vector2.Scale(a, o.size);
            }
        }
        public override Vector3 localPosition
        {
            get { var p = Reference + anchoredPosition; return new Vector3(p.x, p.y, local.z); }
            set { anchoredPosition = (Vector2)value - Reference; local.z = value.z; }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - Vector2.Scale(sizeDelta, pivot);
            set { var max = offsetMax; sizeDelta = max - value; anchoredPosition = value + Vector2.Scale(sizeDelta, pivot); }
        }
        public Vector2 offsetMax
        {
            get => anchoredPosition + Vector2.Scale(sizeDelta, Vector2.one - pivot);
            set { var min = offsetMin; sizeDelta = value - min; anchoredPosition = min + Vector2.Scale(sizeDelta, pivot); }
        }
    }

    public class Behaviour : Component
    {
        public Behaviour() { }
        public Behaviour(IntPtr ptr) : base(ptr) { }
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr ptr) : base(ptr) { }
    }

    /// <summary>An orthographic camera looking along +z at the screen plane.</summary>
    public class Camera : Behaviour
    {
        public Ray ScreenPointToRay(Vector3 p) => new Ray(new Vector3(p.x, p.y, -1000f), Vector3.forward);
    }

    /// <summary>The host's frame loop; no wall clock.</summary>
    public static class Frames
    {
        internal static readonly List<Component> All = new List<Component>();
        static readonly HashSet<Component> awake = new HashSet<Component>();
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        internal static void Add(Component c) => All.Add(c);

        /// <summary>One frame of dt seconds of game time.</summary>
        public static void Step(float dt = 1f / 60f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = dt;
            Time.unscaledTime += dt;
            var live = All.Where(c => c is MonoBehaviour && c.gameObject != null && c.gameObject.activeInHierarchy).ToList();
            foreach (var c in live)
                if (awake.Add(c)) Call(c, "Awake");
            foreach (var c in live) Call(c, "Update");
            foreach (var c in live) Call(c, "LateUpdate");
        }

        /// <summary>Frames of dt seconds until the given game time has passed.</summary>
        public static void Run(float seconds, float dt = 1f / 60f)
        {
            for (float t = 0; t < seconds; t += dt) Step(dt);
        }

        static void Call(Component c, string m)
        {
            var mi = c.GetType().GetMethod(m, Any, null, Type.EmptyTypes, null);
            if (mi == null) return;
            try { mi.Invoke(c, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"{c.GetType().Name}.{m}: {e.InnerException}"); }
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public enum Type { Simple, Sliced, Tiled, Filled }
        public Type type;
    }

    /// <summary>
    /// Has no Update, so unlike Unity's ScrollRect it never moves content, applies velocity or
    /// enforces movementType; its fields are only stored.
    /// </summary>
    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content, viewport;
        public MovementType movementType = MovementType.Elastic;
        public Vector2 velocity;
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current;
        public GameObject currentSelectedGameObject;
    }

    public class PointerEventData
    {
        public enum InputButton { Left, Right, Middle }
        public Vector2 position, delta;
        public InputButton button;
        public Camera pressEventCamera;
    }
}

namespace TMPro
{
    public class TMP_InputField : UnityEngine.MonoBehaviour { }
}
