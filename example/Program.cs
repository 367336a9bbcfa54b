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
Console.WriteLine($"Registered as the game starts: {mod.Name} {mod.Version}, settings " +
    string.Join(", ", mod.Settings.Select(s => s.Key)));
GameSettings.FLT_CAMERA_WOBBLE = 1f;
GameSettings.CAMERA_FX_EXTERNAL = 0.8f;
GameSettings.CAMERA_FX_INTERNAL = 0.6f;
((Slider)mod.Settings.First(s => s.Key == "shakeout")).Value = 0.5f;
((Slider)mod.Settings.First(s => s.Key == "shakein")).Value = 0.25f;

Vessel craft = Game.Craft("Craft", Vector3.zero, new Vector3(0f, 2f, 0f));
FlightCamera camera = Game.LoadFlight(craft);
Game.Frame(0.02f);
Console.WriteLine($"In flight, spinning at 2 rad/s: the game's wobble {GameSettings.FLT_CAMERA_WOBBLE}, " +
    $"the camera's {camera.cameraWobbleSensitivity}");
Console.WriteLine($"Shake during the frame: {Game.ShakeOutUsed} outside, {Game.ShakeInUsed} in the cockpit; " +
    $"after it: {GameSettings.CAMERA_FX_EXTERNAL}, {GameSettings.CAMERA_FX_INTERNAL}");

// The game writes its settings file during a frame, while the shaking is held.
int writes = 0;
GameEvents.OnGameSettingsWritten.Add(() => writes++);
TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, GameSettings.SaveGameSettingsOnly);
Game.Frame(0.02f);
TimingManager.UpdateRemove(TimingManager.TimingStage.ObscenelyEarly, GameSettings.SaveGameSettingsOnly);
Console.WriteLine($"Settings written during the frame, {writes} times in all; the file now: " +
    File.ReadAllText("settings.cfg").Trim().Replace("\n", "; "));

// Two parts couple, and the game swings the camera 30 degrees round the craft.
Vector3 before = camera.transform.position;
GameEvents.onPartCouple.Fire(new GameEvents.FromToAction<Part, Part>(craft.rootPart, craft.rootPart));
Quaternion swing = Quaternion.Euler(0f, 30f, 0f);
camera.transform.position = swing * before;
camera.transform.rotation = swing * camera.transform.rotation;
camera.SetCamCoordsFromPosition(camera.transform.position);
Console.WriteLine($"Coupled: the game swung the camera from {before} to {camera.transform.position}");
Game.Frame(0.02f);
Console.WriteLine($"Kept: drawn from {Game.Drawn["Camera 00"].at}, the galaxy turned back by " +
    $"{Quaternion.Angle(Quaternion.identity, Game.Drawn["GalaxyCamera"].look):F0} degrees");
for (int i = 0; i < 5; i++) Game.Frame(0.02f);

// The camera follows a station 12 m off instead.
Vessel station = Game.Craft("Station", new Vector3(12f, 0f, 0f), Vector3.zero);
camera.Target = station.transform;
camera.transform.position += new Vector3(12f, 0f, 0f);
Console.WriteLine($"Now following the station: the game put the camera at {camera.transform.position}");
for (int i = 0; i < 4; i++)
{
    Game.Frame(0.1f);
    Console.WriteLine($"  drawn from {Game.Drawn["Camera 00"].at}, then put back at {camera.transform.position}");
}

// The flight is left in the middle of drawing, while the camera is still moved for the glide.
Camera.onPreCull += c => { if (HighLogic.LoadedSceneIsFlight) Game.LeaveFlight(); };
Game.Frame(0.1f);
Console.WriteLine($"Left the flight while drawing: the camera back at {camera.transform.position}, " +
    $"its wobble {camera.cameraWobbleSensitivity}, the shake {GameSettings.CAMERA_FX_EXTERNAL} and " +
    $"{GameSettings.CAMERA_FX_INTERNAL}, the readout {(mod.Panel == null ? "taken out" : "still in")}");
