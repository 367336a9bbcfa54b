// Plays the game's part for a short flight, through the stand-ins in stubs/, and prints what Steady
// Camera did at each step.
using System;
using System.IO;
using System.Linq;
using Keystone;
using SteadyCamera;
using UnityEngine;

Game.Start(typeof(Steady).Assembly);
Mod mod = Kit.Find("Steady Camera");
Console.WriteLine($"Registered: {mod.Name} {mod.Version}: " + string.Join(", ", mod.Settings.Select(s => s.Key)));
GameSettings.CAMERA_FX_EXTERNAL = 0.8f;
GameSettings.CAMERA_FX_INTERNAL = 0.6f;
((Slider)mod.Settings[2]).Value = 0.5f;
((Slider)mod.Settings[3]).Value = 0.25f;

Vessel craft = Game.Craft("Craft", Vector3.zero, new Vector3(0f, 2f, 0f));
FlightCamera camera = Game.LoadFlight(craft);
Game.Frame(0.02f);
Console.WriteLine($"Wobble: the game's {GameSettings.FLT_CAMERA_WOBBLE}, the camera's {camera.cameraWobbleSensitivity}");
Console.WriteLine($"Shake during a frame {Game.ShakeOutUsed} and {Game.ShakeInUsed}, " +
    $"after it {GameSettings.CAMERA_FX_EXTERNAL} and {GameSettings.CAMERA_FX_INTERNAL}");

// The game writes its settings while the shaking is held.
TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, GameSettings.SaveGameSettingsOnly);
Game.Frame(0.02f);
TimingManager.UpdateRemove(TimingManager.TimingStage.ObscenelyEarly, GameSettings.SaveGameSettingsOnly);
Console.WriteLine("Settings written then: " + File.ReadAllText("settings.cfg").Trim().Replace("\n", "; "));

// Two parts couple, and the game swings the camera 30 degrees round the craft.
GameEvents.onPartCouple.Fire(default);
Quaternion swing = Quaternion.Euler(0f, 30f, 0f);
camera.transform.position = swing * camera.transform.position;
camera.transform.rotation = swing * camera.transform.rotation;
camera.SetCamCoordsFromPosition(camera.transform.position);
Console.WriteLine($"Coupled: the game swung the camera to {camera.transform.position}");
Game.Frame(0.02f);
Console.WriteLine($"Kept: drawn from {Game.Drawn["Camera 00"].at}, the galaxy turned " +
    $"{Quaternion.Angle(Quaternion.identity, Game.Drawn["GalaxyCamera"].look):F0} degrees");
for (int i = 0; i < 5; i++) Game.Frame(0.02f);

// The camera follows a station 12 m off instead.
camera.Target = Game.Craft("Station", new Vector3(12f, 0f, 0f), Vector3.zero).transform;
camera.transform.position += new Vector3(12f, 0f, 0f);
for (int i = 0; i < 4; i++)
{
    Game.Frame(0.1f);
    Console.WriteLine($"Following the station: drawn from {Game.Drawn["Camera 00"].at}, put back at {camera.transform.position}");
}

// The player opens Keystone's window with Alt+K.
Input.Press(KeyCode.LeftAlt, KeyCode.K);
Game.Frame(0.02f);
Console.WriteLine("Keystone's window:\n  " + string.Join("\n  ", GUILayout.Drawn));

// The flight is left while drawing, the camera still moved for the glide.
Camera.onPreCull += c => Game.LeaveFlight();
Game.Frame(0.1f);
Console.WriteLine($"Left: the camera at {camera.transform.position}, its wobble {camera.cameraWobbleSensitivity}, " +
    $"the shake {GameSettings.CAMERA_FX_EXTERNAL} and {GameSettings.CAMERA_FX_INTERNAL}, the readout " +
    (mod.Panel == null ? "taken out" : "still in"));
