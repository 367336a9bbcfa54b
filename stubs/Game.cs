// A plain stand-in for the game that loads this plug-in, which can't be had here: only the classes
// and members that src/, the example and the tests use, and the game's part (Game below): starting
// the add-ons, loading and leaving a flight, and running frames.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Class)]
public sealed class KSPAddon : Attribute
{
    public enum Startup { Instantly, Flight }

    public readonly Startup startup;
    public readonly bool once;

    public KSPAddon(Startup startup, bool once) { this.startup = startup; this.once = once; }
}

public static class TimingManager
{
    public enum TimingStage { ObscenelyEarly, BetterLateThanNever }

    internal static readonly Action[] updates = new Action[2], lateUpdates = new Action[2];

    public static void UpdateAdd(TimingStage stage, Action callback) => updates[(int)stage] += callback;
    public static void UpdateRemove(TimingStage stage, Action callback) => updates[(int)stage] -= callback;
    public static void LateUpdateAdd(TimingStage stage, Action callback) => lateUpdates[(int)stage] += callback;
    public static void LateUpdateRemove(TimingStage stage, Action callback) => lateUpdates[(int)stage] -= callback;
}

public static class GameEvents
{
    public struct FromToAction<A, B>
    {
        public A from;
        public B to;
    }

    public static readonly EventVoid OnGameSettingsWritten = new EventVoid();
    public static readonly EventData<FromToAction<Part, Part>> onPartCouple = new EventData<FromToAction<Part, Part>>();
}

public sealed class EventVoid
{
    Action callbacks;

    public void Add(Action callback) => callbacks += callback;
    public void Remove(Action callback) => callbacks -= callback;
    public void Fire() => callbacks?.Invoke();
}

public sealed class EventData<T>
{
    Action<T> callbacks;

    public void Add(Action<T> callback) => callbacks += callback;
    public void Remove(Action<T> callback) => callbacks -= callback;
    public void Fire(T data) => callbacks?.Invoke(data);
}

public sealed class FlightCamera : MonoBehaviour
{
    public static FlightCamera fetch;
    public float cameraWobbleSensitivity;
    public Transform Target;
    public bool updateActive = true;
    // The camera's heading and pitch about its target, in radians.
    public float camHdg, camPitch;
    public Camera mainCamera;

    public void SetCamCoordsFromPosition(Vector3 position)
    {
        Vector3 d = position - Target.position;
        camHdg = (float)Math.Atan2(d.x, d.z);
        camPitch = (float)Math.Atan2(d.y, Math.Sqrt(d.x * d.x + d.z * d.z));
    }
}

public static class GameSettings
{
    public static float FLT_CAMERA_WOBBLE = 1f, CAMERA_FX_EXTERNAL = 1f, CAMERA_FX_INTERNAL = 1f;

    // Writes the three settings to settings.cfg in the working folder.
    public static void SaveGameSettingsOnly()
    {
        File.WriteAllText("settings.cfg", string.Format(CultureInfo.InvariantCulture,
            "FLT_CAMERA_WOBBLE = {0}\nCAMERA_FX_EXTERNAL = {1}\nCAMERA_FX_INTERNAL = {2}\n",
            FLT_CAMERA_WOBBLE, CAMERA_FX_EXTERNAL, CAMERA_FX_INTERNAL));
        GameEvents.OnGameSettingsWritten.Fire();
    }
}

public static class FlightGlobals { public static Vessel ActiveVessel; }
public sealed class Vessel : MonoBehaviour { public Part rootPart; }
public sealed class Part : MonoBehaviour { public Rigidbody rb; }
public static class PauseMenu { public static bool exists, isOpen; }
public static class HighLogic { public static bool LoadedSceneIsFlight; }

// The game's part, as the example and the tests play it.
public static class Game
{
    static Type[] addons = new Type[0];
    static readonly HashSet<Type> madeOnce = new HashSet<Type>();

    // What the game's camera effects shook by during the last frame's updates, outside and inside.
    public static float ShakeOutUsed, ShakeInUsed;
    // Where each camera, by name, was drawn from in the last frame.
    public static readonly Dictionary<string, (Vector3 at, Quaternion look)> Drawn =
        new Dictionary<string, (Vector3 at, Quaternion look)>();

    // Starts the game with these plug-ins and makes their add-ons for the start.
    public static void Start(params Assembly[] plugins)
    {
        addons = plugins.SelectMany(p => p.GetTypes()).Where(t => t.GetCustomAttribute<KSPAddon>() != null).ToArray();
        MakeAddons(KSPAddon.Startup.Instantly);
    }

    // Each add-on for the scene, on its own object; one marked once is made only the first time.
    static void MakeAddons(KSPAddon.Startup scene)
    {
        foreach (Type t in addons)
        {
            KSPAddon a = t.GetCustomAttribute<KSPAddon>();
            if (a.startup == scene && (!a.once || madeOnce.Add(t))) new GameObject(t.Name).AddComponent(t);
        }
    }

    // A craft at a place, its root part spinning at so many radians a second about each axis.
    public static Vessel Craft(string name, Vector3 at, Vector3 spin)
    {
        var craft = new GameObject(name);
        craft.transform.position = at;
        Vessel v = craft.AddComponent<Vessel>();
        v.rootPart = craft.AddComponent<Part>();
        v.rootPart.rb = craft.AddComponent<Rigidbody>();
        v.rootPart.rb.angularVelocity = spin;
        return v;
    }

    // Loads a flight of this vessel: the sky cameras, then the flight camera 20 m behind the vessel
    // with the main camera drawing last, then the flight's add-ons.
    public static FlightCamera LoadFlight(Vessel vessel)
    {
        HighLogic.LoadedSceneIsFlight = true;
        FlightGlobals.ActiveVessel = vessel;
        new GameObject("GalaxyCamera").AddComponent<Camera>();
        new GameObject("Camera ScaledSpace").AddComponent<Camera>();
        FlightCamera c = FlightCamera.fetch = new GameObject("Camera 00").AddComponent<FlightCamera>();
        c.mainCamera = c.gameObject.AddComponent<Camera>();
        c.cameraWobbleSensitivity = GameSettings.FLT_CAMERA_WOBBLE;
        c.Target = vessel.transform;
        c.transform.position = vessel.transform.position + new Vector3(0f, 0f, -20f);
        c.SetCamCoordsFromPosition(c.transform.position);
        MakeAddons(KSPAddon.Startup.Flight);
        return c;
    }

    // Leaves the flight: every object of the scene is destroyed, but those marked to be kept.
    public static void LeaveFlight()
    {
        foreach (GameObject g in GameObject.all.Except(UnityEngine.Object.kept).ToArray()) UnityEngine.Object.Destroy(g);
        FlightCamera.fetch = null;
        FlightGlobals.ActiveVessel = null;
        HighLogic.LoadedSceneIsFlight = false;
    }

    // One frame of dt seconds: the early updates, each behaviour's Update, the late updates, each
    // camera drawn, then each behaviour's OnGUI; the keys pressed for it are let go.
    public static void Frame(float dt)
    {
        Time.unscaledTime += dt;
        Time.unscaledDeltaTime = dt;
        Time.frameCount++;
        TimingManager.updates[(int)TimingManager.TimingStage.ObscenelyEarly]?.Invoke();
        Send("Update");
        ShakeOutUsed = GameSettings.CAMERA_FX_EXTERNAL;
        ShakeInUsed = GameSettings.CAMERA_FX_INTERNAL;
        TimingManager.lateUpdates[(int)TimingManager.TimingStage.BetterLateThanNever]?.Invoke();
        foreach (Camera c in Camera.allCameras)
        {
            Camera.onPreCull?.Invoke(c);
            Drawn[c.name] = (c.transform.position, c.transform.rotation);
            Camera.onPostRender?.Invoke(c);
        }
        GUILayout.Drawn.Clear();
        Send("OnGUI");
        Input.Release();
    }

    static void Send(string message)
    {
        foreach (MonoBehaviour b in MonoBehaviour.live.ToArray()) b.Send(message);
    }
}
