/*
 * Tests for Steady Camera, played against the engine's and the game's shared static state. The
 * static constructor starts the game once and records what the start left behind. Each test's
 * constructor registers the settings anew, sets the game's own values, loads a flight and runs one
 * frame; Dispose leaves the flight and deletes the saved values. The tests then run frames and
 * check Game.Drawn, the shake used, settings.cfg and the window's text.
 */
using System;
using System.IO;
using System.Linq;
using Keystone;
using SteadyCamera;
using UnityEngine;
using Xunit;

// The tests share the engine's and the game's static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class SteadyCameraTests : IDisposable
{
    static readonly Mod registeredAtStart;
    static readonly SteadyAtStart startLeft;

    static SteadyCameraTests()
    {
        // The folder is made first because File.Delete throws when the folder is missing. Deleting
        // the file makes every setting start at its given value, not at one saved by an earlier
        // run.
        Directory.CreateDirectory(Path.GetDirectoryName(Kit.SavedFile));
        File.Delete(Kit.SavedFile);
        Game.Start(typeof(Steady).Assembly);
        registeredAtStart = Kit.Find("Steady Camera");
        // Taken right after the start; the test at 795 expects it to be gone by then.
        startLeft = UnityEngine.Object.FindObjectOfType<SteadyAtStart>();
    }

    /// <summary>
    /// xUnit makes one instance per test, so each test gets a new craft at the origin, spinning 1
    /// rad/s about y.
    /// </summary>
    readonly Vessel craft = Game.Craft("Craft", Vector3.zero, new Vector3(0f, 1f, 0f));
    readonly FlightCamera camera;

    // Each test flies as in a new game: Steady Camera's settings made anew, the game's own values
    // set, one frame run.
    public SteadyCameraTests()
    {
        // Register replaces the Mod, so values changed by an earlier test don't carry over. The
        // previous Dispose deleted the saved file, so the given values apply.
        NewGame();
        GameSettings.FLT_CAMERA_WOBBLE = 2f;
        GameSettings.CAMERA_FX_EXTERNAL = 0.8f;
        GameSettings.CAMERA_FX_INTERNAL = 0.6f;
        PauseMenu.exists = PauseMenu.isOpen = false;
        camera = Game.LoadFlight(craft);
        Game.Frame(0.02f);
    }

    public void Dispose()
    {
        // A test may already have left the flight; the guard keeps it from being left twice.
        if (HighLogic.LoadedSceneIsFlight) Game.LeaveFlight();
        File.Delete(Kit.SavedFile);
    }

    // Steady Camera's settings made again, as in a later game.
    static void NewGame()
    {
        Kit.Register("Steady Camera", "", "");
        Steady.Setup();
    }

    // Opens Keystone's window with Alt+K for a frame and gives what it showed; Alt+K closes it again.
    static string ShowWindow()
    {
        // Input holds the keys for one frame only. The second press hides the window again, so
        // later frames draw no window text (checked at 940).
        Input.Press(KeyCode.LeftAlt, KeyCode.K);
        Game.Frame(0.02f);
        string shown = string.Join("\n", GUILayout.Drawn);
        Input.Press(KeyCode.LeftAlt, KeyCode.K);
        Game.Frame(0.02f);
        return shown;
    }

    /// <summary>
    /// Throws if no setting has that key or it is of another type.
    /// </summary>
    static T Setting<T>(string key) where T : Setting =>
        (T)Kit.Find("Steady Camera").Settings.First(s => s.Key == key);

    static Vector3 DrawnAt => Game.Drawn["Camera 00"].at;

    /// <summary>
    /// Positions match to within 0.01 m.
    /// </summary>
    static void Near(Vector3 expected, Vector3 actual) =>
        Assert.True((expected - actual).magnitude < 0.01f, $"{actual} is not {expected}");

    // Runs a frame with the callback among the updates, after the mod's own.
    static void FrameWithUpdate(Action update)
    {
        // Added after the mod's own early update, so it runs after it in the same frame.
        TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, update);
        Game.Frame(0.02f);
        TimingManager.UpdateRemove(TimingManager.TimingStage.ObscenelyEarly, update);
    }

    // The game swinging the camera round the craft, as a coupling may.
    void Swing(float degrees)
    {
        // The craft stands at the origin, so turning the position about the origin swings the
        // camera round the craft. SetCamCoordsFromPosition keeps the heading and pitch in step
        // with the new place.
        Quaternion by = Quaternion.Euler(0f, degrees, 0f);
        camera.transform.position = by * camera.transform.position;
        camera.transform.rotation = by * camera.transform.rotation;
        camera.SetCamCoordsFromPosition(camera.transform.position);
    }

    // The camera following a new craft there, the game putting it as far from it as before.
    void Follow(Vector3 at)
    {
        // The camera is shifted by how far the target moved before the target is changed, so it
        // stays as far from the new craft as from the old.
        camera.transform.position += at - camera.Target.position;
        camera.Target = Game.Craft("Next", at, Vector3.zero).transform;
    }

    static void Couple() => GameEvents.onPartCouple.Fire(default);

    [Fact]
    public void SettingsAreRegisteredOnceAsTheGameStarts()
    {
        Assert.Null(startLeft);
        Assert.Equal("0.3.1", registeredAtStart.Version);
        // Sliders show value and Min-Max, toggles their bool: e.g. "keep Wobble kept 0 0-1".
        Assert.Equal("on Steady camera True; keep Wobble kept 0 0-1; shakeout Engines' shake kept 1 0-1; " +
            "shakein In the cockpit 1 0-1; glide Glide to what it follows next True",
            string.Join("; ", registeredAtStart.Settings.Select(s => s.Key + " " + s.Label + " " +
                (s is Slider slider ? $"{slider.Value} {slider.Min}-{slider.Max}" : ((Toggle)s).Value.ToString()))));
        Mod flown = Kit.Find("Steady Camera");
        // Calling Setup again must keep the registered Mod, not replace it.
        Steady.Setup();
        Assert.Same(flown, Kit.Find("Steady Camera"));
    }

    [Fact]
    public void WobbleIsHeldToTheShareKeptWhileOn()
    {
        Setting<Slider>("keep").Value = 0.25f;
        Game.Frame(0.02f);
        // Kept share 0.25 of the game's wobble 2 gives 0.5. With "on" false, the camera gets the
        // game's 2 back.
        Assert.Equal(0.5f, camera.cameraWobbleSensitivity);
        Setting<Toggle>("on").Value = false;
        Game.Frame(0.02f);
        Assert.Equal(2f, camera.cameraWobbleSensitivity);
    }

    [Fact]
    public void ShakeIsHeldDuringTheUpdatesOnly()
    {
        Setting<Slider>("shakeout").Value = 0.5f;
        Setting<Slider>("shakein").Value = 0.25f;
        Game.Frame(0.02f);
        // Shake used is share times the game's value: 0.5 × 0.8 = 0.4 and 0.25 × 0.6 = 0.15. After
        // the frame, the game's 0.8 and 0.6 are back.
        Assert.Equal((0.4f, 0.15f), (Game.ShakeOutUsed, Game.ShakeInUsed));
        Assert.Equal((0.8f, 0.6f), (GameSettings.CAMERA_FX_EXTERNAL, GameSettings.CAMERA_FX_INTERNAL));
    }

    [Fact]
    public void TheShakeIsLeftToTheGamePausedOffOrChangedByIt()
    {
        Setting<Slider>("shakeout").Value = 0.5f;
        PauseMenu.exists = PauseMenu.isOpen = true;
        Game.Frame(0.02f);
        Assert.Equal(0.8f, Game.ShakeOutUsed);
        PauseMenu.isOpen = false;
        Setting<Toggle>("on").Value = false;
        Game.Frame(0.02f);
        Assert.Equal(0.8f, Game.ShakeOutUsed);
        Setting<Toggle>("on").Value = true;
        // A value the game sets during the updates must survive the frame.
        FrameWithUpdate(() => GameSettings.CAMERA_FX_EXTERNAL = 0.3f);
        Assert.Equal(0.3f, GameSettings.CAMERA_FX_EXTERNAL);
    }

    [Fact]
    public void SettingsWrittenWhileHeldAreWrittenAgainWithTheGamesOwn()
    {
        Setting<Slider>("shakeout").Value = 0.5f;
        FrameWithUpdate(GameSettings.SaveGameSettingsOnly);
        // The file written while the shake is held must hold the game's 0.8, not the held 0.4.
        Assert.Contains("CAMERA_FX_EXTERNAL = 0.8\n", File.ReadAllText("settings.cfg"));
    }

    [Fact]
    public void AJumpJustAfterACouplingIsUndone()
    {
        Vector3 was = camera.transform.position;
        Couple();
        Swing(30f);
        Game.Frame(0.02f);
        Near(was, DrawnAt);
        Assert.Equal(30f, Quaternion.Angle(Quaternion.identity, Game.Drawn["GalaxyCamera"].look), 1);
    }

    [Fact]
    public void NoJumpIsKeptWithinFiveDegreesOrWithoutACoupling()
    {
        Couple();
        Swing(4f);
        Vector3 swung = camera.transform.position;
        // A 4-degree swing after a coupling stays where the game put it over four frames; a
        // 30-degree swing with no new coupling stays too.
        for (int i = 0; i < 4; i++) Game.Frame(0.02f);
        Near(swung, DrawnAt);
        Swing(30f);
        swung = camera.transform.position;
        Game.Frame(0.02f);
        Near(swung, DrawnAt);
    }

    [Fact]
    public void AChangeOfTargetIsGlidedWhileDrawing()
    {
        Vector3 was = camera.transform.position;
        Follow(new Vector3(12f, 0f, 0f));
        Game.Frame(0.1f);
        Near(was, DrawnAt);
        Near(was + new Vector3(12f, 0f, 0f), camera.transform.position);
        for (int i = 0; i < 3; i++) Game.Frame(0.1f);
        // After four frames of 0.1 s, the drawn camera stands halfway, 6 m of the 12.
        Near(was + new Vector3(6f, 0f, 0f), DrawnAt);
    }

    [Fact]
    public void AChangeOfTarget150mOffOrWithGlideOffGoesAtOnce()
    {
        Follow(new Vector3(150f, 0f, 0f));
        Game.Frame(0.1f);
        Near(camera.transform.position, DrawnAt);
        Setting<Toggle>("glide").Value = false;
        Follow(new Vector3(140f, 0f, 0f));
        Game.Frame(0.1f);
        Near(camera.transform.position, DrawnAt);
    }

    [Fact]
    public void LeavingTheFlightGivesEverythingBack()
    {
        Setting<Slider>("shakeout").Value = 0.5f;
        Follow(new Vector3(12f, 0f, 0f));
        Vector3 placed = camera.transform.position;
        // The flight is left as the first camera draws, the main camera still moved for the glide.
        Camera.CameraCallback leave = c => Game.LeaveFlight();
        // Removed after the frame so later tests don't leave their flight. 914 expects the mod to
        // have taken its own handlers off as well.
        Camera.onPreCull += leave;
        Game.Frame(0.1f);
        Camera.onPreCull -= leave;
        Near(placed, camera.transform.position);
        Assert.Equal(2f, camera.cameraWobbleSensitivity);
        Assert.Null(Kit.Find("Steady Camera").Panel);
        Assert.Null(Camera.onPreCull);
        Game.Frame(0.02f);
        Assert.Equal(0.8f, Game.ShakeOutUsed);
    }

    [Fact]
    public void TheReadoutShowsInTheWindowInFlightOnly()
    {
        Follow(new Vector3(12f, 0f, 0f));
        Game.Frame(0.02f);
        string shown = ShowWindow();
        // 1 rad/s is shown as 57 degrees a second.
        Assert.Contains("The craft spins at 57 degrees a second: the game would turn the view by 2.0 degrees " +
            "for it; held to 0.0.", shown);
        Assert.Contains("glided 12.0 m, turning 0 degrees.", shown);
        Game.LeaveFlight();
        Assert.DoesNotContain("The craft spins", ShowWindow());
    }

    [Fact]
    public void TheWindowListsTheSettingsAndKeepsAValueChangedThere()
    {
        // Changes matches the label drawn just before the slider, so "Wobble kept" moves the keep
        // slider to 0.5. The window saves that value at once.
        GUILayout.Changes["Wobble kept"] = 0.5f;
        string shown = ShowWindow();
        Assert.Contains("Steady Camera 0.3.1\nThe flight camera held steady", shown);
        Assert.Contains("[x] Steady camera\nOff: the camera is the game's own again", shown);
        Assert.Contains("Wobble kept: 0.00\nHow much of the game's own wobble", shown);
        Assert.Empty(GUILayout.Drawn);
        NewGame();
        // The saved 0.5 is read back when the settings are made again. Once the file is deleted,
        // the given 0 returns.
        Assert.Equal(0.5f, Setting<Slider>("keep").Value);
        File.Delete(Kit.SavedFile);
        NewGame();
        Assert.Equal(0f, Setting<Slider>("keep").Value);
    }
}
