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
        Vector3(N.Vector3 v) : this(v.X, v.Y, v.Z) { }
        N.Vector3 N => new N.Vector3(x, y, z);

        public static Vector3 zero => default(Vector3);
        public float magnitude => N.Length();
        public float sqrMagnitude => N.LengthSquared();
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.N + b.N);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.N - b.N);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.N * d);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x, y, z, w;

        Quaternion(N.Quaternion q) { x = q.X; y = q.Y; z = q.Z; w = q.W; }
        N.Quaternion N => new N.Quaternion(x, y, z, w);

        public static Quaternion identity => new Quaternion(System.Numerics.Quaternion.Identity);
        // Turns by z about z, then x about x, then y about y, in degrees.
        public static Quaternion Euler(float x, float y, float z) => new Quaternion(
            System.Numerics.Quaternion.CreateFromYawPitchRoll(y / Mathf.Rad2Deg, x / Mathf.Rad2Deg, z / Mathf.Rad2Deg));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(a.N * b.N);
        public static Vector3 operator *(Quaternion q, Vector3 v)
        {
            System.Numerics.Vector3 r = System.Numerics.Vector3.Transform(new System.Numerics.Vector3(v.x, v.y, v.z), q.N);
            return new Vector3(r.X, r.Y, r.Z);
        }
        public static Quaternion Inverse(Quaternion q) => new Quaternion(System.Numerics.Quaternion.Inverse(q.N));
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) =>
            new Quaternion(System.Numerics.Quaternion.Slerp(a.N, b.N, Mathf.Clamp01(t)));
        // The angle in degrees between two turns; turns all but equal are 0 apart.
        public static float Angle(Quaternion a, Quaternion b)
        {
            float dot = Math.Min(Math.Abs(System.Numerics.Quaternion.Dot(a.N, b.N)), 1f);
            return dot > 0.999999f ? 0f : (float)Math.Acos(dot) * 2f * Mathf.Rad2Deg;
        }
        public override string ToString() => $"({x:F3}, {y:F3}, {z:F3}, {w:F3})";
    }

    public static class Mathf
    {
        public const float Rad2Deg = (float)(180.0 / Math.PI);

        public static float Abs(float f) => Math.Abs(f);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static float Clamp01(float f) => f < 0f ? 0f : f > 1f ? 1f : f;
        // The shortest turn from current to target, in degrees from -180 to 180.
        public static float DeltaAngle(float current, float target)
        {
            float d = (target - current) % 360f;
            if (d < 0f) d += 360f;
            return d > 180f ? d - 360f : d;
        }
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

        public static void Label(string text, GUIStyle style = null) => Drawn.Add(text);
    }
}
