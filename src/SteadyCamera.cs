using System;
using UnityEngine;

namespace SteadyCamera
{
    // The game turns the flight camera a little, every frame, by what the vessel spins at times a
    // setting (FLT_CAMERA_WOBBLE): in a fast spin the picture swings round and shakes. This holds that
    // turn to a chosen share of it (0 none), and the game's camera shaking to a chosen share too.

    // Sets up the settings as soon as the game loads.
    [KSPAddon(KSPAddon.Startup.Instantly, once: true)]
    public sealed class SteadyAtStart : MonoBehaviour
    {
        void Awake()
        {
            Steady.Setup();
            Destroy(gameObject);
        }
    }

    // The camera held steady during the flight: the game turns it a little more the faster the craft
    // spins; that turn is held to a chosen share of it. The settings file is not written. A change of
    // what the camera follows is glided over a moment.
    [KSPAddon(KSPAddon.Startup.Flight, false)]
    public sealed class Steady : MonoBehaviour
    {
        public const string Version = "0.3.1";

        static Keystone.Mod mod;
        static Keystone.Toggle on;
        static Keystone.Toggle glide;
        static Keystone.Slider keep;
        static Keystone.Slider shakeOut;    // the game's rumble and shaking besides its wobble:
        static Keystone.Slider shakeIn;     // the share of it kept outside (out) and in the cockpit (in)
        const float GlideTime = 0.6f;   // seconds a glide to what the camera follows next lasts
        const float GlideMost = 150f;   // metres glided at most; a longer change of target goes at once

        Transform followed;
        Vector3 lastPosition;
        Quaternion lastLook = Quaternion.identity;
        Quaternion glideTurn = Quaternion.identity;
        float glideAge = -1f;
        float spin, gameTurn, ownTurn;
        float shakeOutWas = float.NaN;  // the game's own shaking while held (NaN: nothing held)
        float shakeInWas;               // the same, for the cockpit view; and what is set then
        float shakeOutSet;
        float shakeInSet;
        bool writtenWhileHeld;
        int coupledFrame = -100, joinsKept;
        float keepUntil = -1f;          // seconds on the clock the new position is still kept for
        Quaternion keepLook = Quaternion.identity;
        int drawnFrame = -1;
        Vector3 glideOffset;
        float lastHdg, lastPitch;
        Vector3 lastOffset;
        Vector3 keepOffset;
        Transform keptTarget;
        Transform moved;                // moved for a glide while the game draws the scene
        Vector3 movedWas;
        Quaternion turnedWas;
        Camera skyCam;                  // the sky (stars and galaxy), turned the same way,
        Quaternion skyCamWas;           // for the frame a glide is needed during drawing
        float lastGlide;
        float lastGlideTurn;

        // Registers the settings once; a later call finds them already registered.
        public static void Setup()
        {
            // The same mod found under the name means settings are registered already; the flight
            // behaviour calls this again on each flight.
            if (mod != null && Keystone.Kit.Find("Steady Camera") == mod) return;
            mod = Keystone.Kit.Register("Steady Camera", Version,
                "The flight camera held steady while the craft spins. The game turns the view a little " +
                "more the faster the craft spins, about the spin's own axis: in a fast spin that shakes " +
                "the picture. Your settings file is not touched.");
            on = mod.Toggle("on", "Steady camera", true, "Off: the camera is the game's own again, with its wobble.");
            keep = mod.Slider("keep", "Wobble kept", 0f, 0f, 1f, "", 2,
                "How much of the game's own wobble with the craft's spin is kept: 0 none, 1 all of it, " +
                "as the game has it.");
            shakeOut = mod.Slider("shakeout", "Engines' shake kept", 1f, 0f, 1f, "", 2,
                "The game shakes the camera with its engines' rumble (solid boosters most) and the air's " +
                "buffeting (its own camera effects, CAMERA_FX_EXTERNAL in its settings): how much of that " +
                "is kept outside the craft. 1 as the game has it, 0 none. Your settings file is not touched.");
            shakeIn = mod.Slider("shakein", "In the cockpit", 1f, 0f, 1f, "", 2,
                "The same in the cockpit view (CAMERA_FX_INTERNAL), where it sways the view against the " +
                "instruments. 1 as the game has it, 0 none.");
            glide = mod.Toggle("glide", "Glide to what it follows next", true,
                "When the camera changes what it follows (a kerbal stepping out, another craft near by " +
                "taken over, a part aimed at), the game puts it there at once and the picture jumps. With " +
                "this on it glides there over a moment instead (not over more than " + GlideMost +
                " m: further, it still goes at once).");
        }

        void Awake()
        {
            Setup();
            mod.Panel = Readout;
            TimingManager.LateUpdateAdd(TimingManager.TimingStage.BetterLateThanNever, Late);
            // The shaking is held back at the very start of each frame's updates.
            TimingManager.UpdateAdd(TimingManager.TimingStage.ObscenelyEarly, HoldShake);
            GameEvents.OnGameSettingsWritten.Add(SettingsWritten);
            GameEvents.onPartCouple.Add(Coupled);
            Camera.onPreCull += BeforeDrawing;
            Camera.onPostRender += AfterDrawing;
        }

        void OnDestroy()
        {
            TimingManager.LateUpdateRemove(TimingManager.TimingStage.BetterLateThanNever, Late);
            TimingManager.UpdateRemove(TimingManager.TimingStage.ObscenelyEarly, HoldShake);
            GameEvents.OnGameSettingsWritten.Remove(SettingsWritten);
            GameEvents.onPartCouple.Remove(Coupled);
            GiveShake();
            Camera.onPreCull -= BeforeDrawing;
            Camera.onPostRender -= AfterDrawing;
            // Anything still moved for drawing is put back, so the game's camera is not left at a
            // glided place.
            if (moved != null) { moved.localPosition = movedWas; moved.localRotation = turnedWas; moved = null; }
            if (skyCam != null) { skyCam.transform.localRotation = skyCamWas; skyCam = null; }
            // The game's wobble setting goes back to the camera unheld.
            if (FlightCamera.fetch != null) FlightCamera.fetch.cameraWobbleSensitivity =
                GameSettings.FLT_CAMERA_WOBBLE;
            if (mod != null && mod.Panel == Readout) mod.Panel = null;
        }

        void Update()
        {
            FlightCamera c = FlightCamera.fetch;
            if (c == null) return;
            // Holding that turn to the chosen share of the game's own setting.
            c.cameraWobbleSensitivity = on ? GameSettings.FLT_CAMERA_WOBBLE * Mathf.Clamp01(keep) :
                GameSettings.FLT_CAMERA_WOBBLE;
            Vessel v = FlightGlobals.ActiveVessel;
            Rigidbody rb = (v != null && v.rootPart != null) ? v.rootPart.rb : null;
            // The spin is taken from the root part's body, in radians a second; without a vessel
            // or body it counts as 0.
            spin = rb != null ? rb.angularVelocity.magnitude : 0f;
            gameTurn = spin * GameSettings.FLT_CAMERA_WOBBLE;
            ownTurn = spin * c.cameraWobbleSensitivity;
        }

        // The game's own rumble and shaking of the camera: held back each frame, keeping a chosen share
        // of each, after handing back what was held the frame before.
        void HoldShake()
        {
            GiveShake();
            // Nothing is held while the pause menu is open, so the settings screen shows and saves
            // the game's own values; with both shares at 1 there is nothing to hold either.
            if (!on || (PauseMenu.exists && PauseMenu.isOpen) || (shakeOut.Value >= 0.999f && shakeIn.Value >= 0.999f)) return;
            shakeOutWas = GameSettings.CAMERA_FX_EXTERNAL;
            shakeInWas = GameSettings.CAMERA_FX_INTERNAL;
            // Example: the game's 0.8 with a share of 0.5 is set to 0.4 until the next GiveShake.
            shakeOutSet = GameSettings.CAMERA_FX_EXTERNAL = shakeOutWas * Mathf.Clamp01(shakeOut.Value);
            shakeInSet = GameSettings.CAMERA_FX_INTERNAL = shakeInWas * Mathf.Clamp01(shakeIn.Value);
        }

        // Puts the game's own values back wherever they still show the last change by this mod.
        void GiveShake()
        {
            // NaN in shakeOutWas marks that nothing is held, so a second call, as from Late after
            // HoldShake in the same frame, changes nothing.
            if (Single.IsNaN(shakeOutWas)) return;
            // A value is put back only if it still equals what this mod set; if the game or the
            // player changed it meanwhile, the new value stands.
            if (GameSettings.CAMERA_FX_EXTERNAL == shakeOutSet) GameSettings.CAMERA_FX_EXTERNAL = shakeOutWas;
            if (GameSettings.CAMERA_FX_INTERNAL == shakeInSet) GameSettings.CAMERA_FX_INTERNAL = shakeInWas;
            shakeOutWas = float.NaN;
            // Settings saved while the mod held them are not the game's: save them again
            if (writtenWhileHeld)
            {
                writtenWhileHeld = false;
                GameSettings.SaveGameSettingsOnly();
            }
        }

        // Settings written while the mod holds them would put its own shaking into the file.
        void SettingsWritten()
        {
            // Only noted here; the file is written again in GiveShake once the game's own values
            // are back.
            if (!Single.IsNaN(shakeOutWas)) writtenWhileHeld = true;
        }

        // The camera at the end of the frame: kept in place just after a coupling, and glided on a
        // change of what it follows.
        void Late()
        {
            // The shaking is handed back before the frame ends, so anything reading the settings
            // outside the updates sees the game's own values.
            GiveShake();
            FlightCamera c = FlightCamera.fetch;
            // Without a flight camera the glide is dropped, so a camera coming back later does not
            // glide from a stale place.
            if (c == null) { followed = null; glideAge = -1f; return; }
            Vector3 now = c.transform.position;
            Quaternion look = c.transform.rotation;
            Transform target = c.Target;
            // just after a coupling, a jump of the camera's heading or pitch is undone: the view is
            // kept where it was for a moment
            if (on && c.updateActive && target != null && target == followed &&
                Time.frameCount - coupledFrame <= 3 && keepUntil < Time.unscaledTime)
            {
                // DeltaAngle wraps, so headings of 359 and 1 degrees differ by 2, not 358; a jump
                // of more than 5 degrees counts as one made by the coupling.
                if (Mathf.Abs(Mathf.DeltaAngle(c.camHdg * Mathf.Rad2Deg, lastHdg * Mathf.Rad2Deg)) > 5f ||
                    Mathf.Abs(Mathf.DeltaAngle(c.camPitch * Mathf.Rad2Deg, lastPitch * Mathf.Rad2Deg)) > 5f)
                {
                    keepOffset = lastOffset;
                    keepLook = lastLook;
                    // The unscaled clock is used so the keep lasts 1.5 real seconds even when time
                    // is slowed or sped up.
                    keepUntil = Time.unscaledTime + 1.5f;
                    keptTarget = target;
                    // The sky is turned by the same difference as the camera, so the stars do not
                    // jump against the view.
                    TurnSky(keepLook * Quaternion.Inverse(c.transform.rotation));
                    c.transform.position = target.position + keepOffset;
                    c.transform.rotation = keepLook;
                    now = c.transform.position;
                    look = keepLook;
                    ++joinsKept;
                }
            }
            // while kept, the camera is held at the kept offset and look until it settles there
            if (keepUntil >= Time.unscaledTime && on && c.updateActive && target != null && target == keptTarget)
            {
                Vector3 kept = target.position + keepOffset;
                // 0.0025 is 0.05 squared: the camera counts as settled within 5 cm of the kept
                // place.
                bool settled = (now - kept).sqrMagnitude <= 0.0025f;
                // If the game's camera rejects the position, the keep is given up rather than
                // fighting the camera every frame.
                try { c.SetCamCoordsFromPosition(kept); }
                catch (Exception) { keepUntil = -1f; }
                if (Quaternion.Angle(look, keepLook) > 0.05f) TurnSky(keepLook * Quaternion.Inverse(look));
                // The transform is only set again when it has drifted, past 5 cm or 0.05 degrees.
                if ((c.transform.position - kept).sqrMagnitude > 0.0025f ||
                    Quaternion.Angle(c.transform.rotation, keepLook) > 0.05f)
                {
                    c.transform.position = kept;
                    c.transform.rotation = keepLook;
                }
                now = kept;
                look = keepLook;
                // The keep ends early only once settled and past the three frames after the
                // coupling, in which the game may still move the camera.
                if (settled && Time.frameCount - coupledFrame > 3) keepUntil = -1f;
            }
            else keepUntil = -1f;
            // On a change of target the glide starts from where the camera was drawn last frame,
            // the kept place included, not from where the game just put it.
            if (target != followed)
            {
                Vector3 jump = lastPosition - now;
                float turned = Quaternion.Angle(lastLook, look);
                // a change of what the camera follows, glided over a moment; not over more than
                // GlideMost metres: then it goes at once
                if (followed != null && on && glide && (jump.magnitude > 0.05f || turned > 0.5f) &&
                    jump.magnitude < GlideMost)
                {
                    glideOffset = jump;
                    glideTurn = lastLook * Quaternion.Inverse(look);
                    glideAge = 0f;
                    lastGlide = jump.magnitude;
                    lastGlideTurn = turned;
                }
                followed = target;
            }
            else if (glideAge >= 0f)
            {
                // A single long frame adds at most 0.1 s, so a stall does not swallow the glide.
                glideAge += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
                if (glideAge >= GlideTime || !on || !glide) glideAge = -1f;
            }
            lastPosition = now;
            lastLook = look;
            lastHdg = c.camHdg;
            lastPitch = c.camPitch;
            // The offset is taken from the target, so a later keep follows a moving craft instead
            // of a fixed point in space.
            lastOffset = target != null ? now - target.position : Vector3.zero;
        }

        void Coupled(GameEvents.FromToAction<Part, Part> p)
        {
            // Only the frame is noted; Late does the work, since the camera's jump shows in the
            // frames after.
            coupledFrame = Time.frameCount;
        }

        // Turns the sky (the stars and the galaxy) by the same turn this frame as the camera, so the
        // stars keep their place while the view changes.
        static void TurnSky(Quaternion by)
        {
            foreach (Camera c in Camera.allCameras)
                if (c != null && (Keystone.Names.Is(c, "GalaxyCamera") ||
                                  Keystone.Names.Is(c, "Camera ScaledSpace")))
                    c.transform.rotation = by * c.transform.rotation;
        }

        // During drawing only: while a glide is needed, the camera and the sky are put about the offset
        // kept, and back after.
        void BeforeDrawing(Camera c)
        {
            // Cameras drawing into a texture are left alone; only what is drawn to the screen
            // glides.
            if (glideAge < 0f || c.targetTexture != null) return;
            FlightCamera f = FlightCamera.fetch;
            if (f == null) return;
            // left runs from 1 to 0 eased by SmoothStep: at glideAge 0.3 of 0.6, half is left, so
            // the camera is drawn half the offset and half the turn back.
            float left = 1f - Mathf.SmoothStep(0f, 1f, glideAge / GlideTime);
            Quaternion turn = Quaternion.Slerp(Quaternion.identity, glideTurn, left);
            // The camera transform is moved once a frame, however many cameras draw, so the offset
            // is not added twice.
            if (drawnFrame != Time.frameCount)
            {
                drawnFrame = Time.frameCount;
                moved = f.transform;
                movedWas = moved.localPosition;
                turnedWas = moved.localRotation;
                moved.position += glideOffset * left;
                moved.rotation = turn * moved.rotation;
            }
            // Only one sky camera is turned per drawing, and it is turned back in AfterDrawing.
            if (skyCam == null && (Keystone.Names.Is(c, "GalaxyCamera") || Keystone.Names.Is(c, "Camera ScaledSpace")))
            {
                skyCam = c;
                skyCamWas = c.transform.localRotation;
                c.transform.rotation = turn * c.transform.rotation;
            }
        }

        void AfterDrawing(Camera c)
        {
            if (skyCam != null && c == skyCam) { skyCam.transform.localRotation = skyCamWas; skyCam = null; }
            // The main camera is put back only after it has drawn, so every camera that draws
            // before it sees the moved place.
            if (moved == null || FlightCamera.fetch == null || c != FlightCamera.fetch.mainCamera) return;
            moved.localPosition = movedWas;
            moved.localRotation = turnedWas;
            moved = null;
        }

        void Readout()
        {
            if (!HighLogic.LoadedSceneIsFlight) return;
            GUILayout.Label("The craft spins at " + (spin * Mathf.Rad2Deg).ToString("F0") +
                " degrees a second: the game would turn the view by " + gameTurn.ToString("F1") +
                " degrees for it" + (on ? "; held to " + ownTurn.ToString("F1") + "." : "."),
                Keystone.Host.Small);
            GUILayout.Label("The game's wobble is a turn of the view, about the spin's own axis, as " +
                "large as the spin times " + GameSettings.FLT_CAMERA_WOBBLE.ToString("F2") + " (its " +
                "FLT_CAMERA_WOBBLE): in a fast spin it swings round with the craft and the picture " +
                "shakes. " + (glide && on ? (lastGlide > 0f || lastGlideTurn > 0f ?
                    "The last change of what the camera follows: glided " + lastGlide.ToString("F1") +
                    " m, turning " + lastGlideTurn.ToString("F0") + " degrees." :
                    "No change of what the camera follows yet.") :
                    "Changes of what the camera follows: at once, as the game has them."),
                Keystone.Host.Small);
        }
    }
}
