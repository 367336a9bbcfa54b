// A plain stand-in for the Unity engine, which can't be had here: only the members that src/, the
// example and the tests call. Its maths is real, handed on to System.Numerics; it draws nothing, but
// keeps the text a window showed. Objects have no parents: local is world.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        internal Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        internal N.Vector3 n => new N.Vector3(x, y, z);

        public static Vector3 zero => default(Vector3);
        public float magnitude => n.Length();
        public float sqrMagnitude => n.LengthSquared();
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.n + b.n);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.n - b.n);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.n * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        Quaternion(N.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }
        N.Quaternion n => new N.Quaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(N.Quaternion.Identity);
        // Turns by z about z, then x about x, then y about y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(
            N.Quaternion.CreateFromYawPitchRoll(y / Mathf.Rad2Deg, x / Mathf.Rad2Deg, z / Mathf.Rad2Deg));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.n * b.n);
        public static Vector3 operator *(Quaternion q, Vector3 v) => new Vector3(N.Vector3.Transform(v.n, q.n));
        public static Quaternion Inverse(Quaternion q) => new Quaternion(N.Quaternion.Inverse(q.n));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new Quaternion(N.Quaternion.Slerp(a.n, b.n, t));
        // The angle in degrees between two turns; turns all but equal are 0 apart.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(N.Quaternion.Dot(a.n, b.n)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        // The shortest turn from current to target, in degrees from -180 to 180.
        public static float DeltaAngle(float current, float target) => (float)Math.IEEERemainder(target - current, 360.0);
        // From from to to, eased in and out, as t runs from 0 to 1.
        public static float SmoothStep(float from, float to, float t)
        {
            t = Clamp01(t);
            t = t * t * (3f - 2f * t);
            return from + (to - from) * t;
        }
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public class Object
    {
        public virtual string name { get; set; }

        // Ends a game object with all its parts, or one part; each behaviour ended gets its OnDestroy.
        public static void Destroy(Object o)
        {
            if (o is GameObject g)
            {
                GameObject.all.Remove(g);
                foreach (Component c in g.components.ToArray()) Destroy(c);
                return;
            }
            var part = (Component)o;
            part.gameObject.components.Remove(part);
            Camera.all.Remove(part as Camera);
            if (part is MonoBehaviour b && MonoBehaviour.live.Remove(b)) b.Send("OnDestroy");
        }

        // Marks an object to be kept when the game leaves a scene.
        public static void DontDestroyOnLoad(Object o) => kept.Add((GameObject)o);
        internal static readonly HashSet<GameObject> kept = new HashSet<GameObject>();

        public static T FindObjectOfType<T>() where T : MonoBehaviour => MonoBehaviour.live.OfType<T>().FirstOrDefault();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        public readonly Transform transform;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            all.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        // Makes the part on this object; a behaviour comes alive and gets its Awake.
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type);
            c.gameObject = this;
            components.Add(c);
            if (c is Camera cam) Camera.all.Add(cam);
            if (c is MonoBehaviour b) { MonoBehaviour.live.Add(b); b.Send("Awake"); }
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
    }

    public sealed class Transform : Component
    {
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public Vector3 localPosition { get => position; set => position = value; }
        public Quaternion localRotation { get => rotation; set => rotation = value; }
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> live = new List<MonoBehaviour>();

        // Calls the behaviour's own method of that name, as the engine does with Awake, Update, OnGUI
        // and OnDestroy.
        internal void Send(string message) => GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            ?.Invoke(this, null);
    }

    public sealed class Rigidbody : Component
    {
        public Vector3 angularVelocity;
    }

    public sealed class RenderTexture : Object { }

    public sealed class Camera : Component
    {
        internal static readonly List<Camera> all = new List<Camera>();
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPostRender;

        public static Camera[] allCameras => all.ToArray();
        public RenderTexture targetTexture;
    }

    public sealed class GUIStyle
    {
        public int fontSize;
    }

    public static class GUILayout
    {
        // The text drawn in this frame, a line a control, so a run can read what a window showed.
        public static readonly List<string> Drawn = new List<string>();

        // The player's hand in the window: the next control drawn whose text, or for a slider the
        // text of the label just before it, starts with a key here is moved to that value.
        public static readonly Dictionary<string, float> Changes = new Dictionary<string, float>();

        public static void Label(string text, GUIStyle style = null) => Drawn.Add(text);

        public static Rect Window(int id, Rect rect, GUI.WindowFunction draw, string title)
        {
            Drawn.Add(title);
            draw(id);
            return rect;
        }

        public static bool Toggle(bool value, string text)
        {
            Drawn.Add((value ? "[x] " : "[ ] ") + text);
            return Changed(text, out float to) ? to != 0f : value;
        }

        public static float HorizontalSlider(float value, float min, float max) =>
            Changed(Drawn.Last(), out float to) ? Math.Max(min, Math.Min(max, to)) : value;

        static bool Changed(string text, out float to)
        {
            string key = Changes.Keys.FirstOrDefault(text.StartsWith);
            to = key == null ? 0f : Changes[key];
            return key != null && Changes.Remove(key);
        }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
    }

    // Where a window stands; nothing is drawn, so it holds nothing.
    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { }
    }

    public enum KeyCode { K, LeftAlt, RightAlt }

    public static class Input
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();

        // Keys a run presses for the next frame: each goes down in it and up at its end.
        public static void Press(params KeyCode[] keys) => held.UnionWith(keys);
        internal static void Release() => held.Clear();
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => held.Contains(key);
    }
}
