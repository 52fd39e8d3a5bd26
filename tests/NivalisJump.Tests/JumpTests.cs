/*
 * Runs the jump plug-in against the stubbed game: a static constructor writes a cfg, adds the
 * settings plug-in's entry and calls Load once, keeping its console output, and each test then
 * gets a new player, new devices and a settled, grounded start. Tests step the game the way the
 * host does, input first and then ManualUpdate, and read the results through JumpApi, the player's
 * position and captured log text. Plugin's config entries, JumpApi's add-on list, ModSettings and
 * Console.Out are static and shared, so parallel runs are turned off and Dispose puts the entries
 * back and unregisters every add-on a test added.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Nivalis;
using Nivalis.Boat;
using NivalisSettings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NivalisJump.Tests
{
    /// <summary>
    /// The plug-in as the host joins it: loaded once beside the settings plug-in, from a cfg in the
    /// game's folder, then a grounded, settled player driven frame by frame.
    /// </summary>
    public sealed class JumpTests : IDisposable
    {
        /// <summary>
        /// Console output of the single Load, checked by the load test.
        /// </summary>
        private static readonly string LoadLog;
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own player starting at the
        /// origin.
        /// </summary>
        private readonly PlayerCharacterController _pc = new PlayerCharacterController();
        private readonly List<IJumpAddon> _addons = new List<IJumpAddon>();

        static JumpTests()
        {
            // The cfg goes where the stub BasePlugin looks: the current directory, then
            // BepInEx/config, then the GUID with .cfg.
            Directory.CreateDirectory(Path.Combine("BepInEx", "config"));
            // BufferTime = 2 lets the load test check that JumpBuffer comes back as 0.5 instead.
            File.WriteAllText(Path.Combine("BepInEx", "config", Plugin.Guid + ".cfg"), "[Jump]\nKey = space\nBufferTime = 2\n");
            // The settings entry is in place before Load, as with the host's --settings; the
            // settings test expects exactly one registration from this single load.
            IL2CPPChainloader.Instance.Plugins["com.ixratra.nivalissettings"] = new PluginInfo();
            var plugin = new Plugin();
            IL2CPPChainloader.Instance.Plugins[Plugin.Guid] = new PluginInfo { Instance = plugin };
            LoadLog = Capture(plugin.Load);
        }

        public JumpTests()
        {
            // New devices per test mean no key starts held, so the first press of a key counts as
            // pressed this frame.
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            Time.unscaledDeltaTime = 1f / 60f;
            // Every test starts grounded and past any landing dip.
            Settle();
        }

        /// <summary>Puts back the values loaded from the cfg and drops the test's add-ons.</summary>
        public void Dispose()
        {
            // The entries are static, so a value a test changes would otherwise leak into the next
            // test.
            Plugin.JumpKey.Value = "space";
            Plugin.ScrollWheelJump.Value = false;
            Plugin.JumpHeight.Value = 1f;
            Plugin.Gravity.Value = 20f;
            Plugin.JumpBuffer.Value = 0.5f;
            Plugin.AirControl.Value = 6f;
            Plugin.LandingDip.Value = 0.08f;
            Plugin.DebugLog.Value = false;
            Plugin.TraceLog.Value = false;
            Time.timeScale = 1f;
            // The Api test has already unregistered two of its add-ons, so Unregister has to
            // accept one that is no longer there.
            _addons.ForEach(JumpApi.Unregister);
        }

        private float Y => _pc.transform.position.y;

        /// <summary>
        /// Works because the stub log source writes through Console.WriteLine, which goes to
        /// whatever Console.Out is at that moment; the finally puts the real output back even when
        /// the action throws.
        /// </summary>
        private static string Capture(Action action)
        {
            var saved = Console.Out;
            var writer = new StringWriter();
            Console.SetOut(writer);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(saved);
            }
            return writer.ToString();
        }

        private void Frame(params Key[] held) => Frame(null, 0f, held);

        /// <summary>
        /// Input is set before ManualUpdate, the same order as the host; drivenBoat is handed to
        /// ManualUpdate as the boat being driven.
        /// </summary>
        private void Frame(BoatController drivenBoat, float scroll, params Key[] held)
        {
            InputSystem.Update(held, scroll);
            _pc.ManualUpdate(drivenBoat);
        }

        private void Run(int frames, params Key[] held)
        {
            for (int i = 0; i < frames; i++) Frame(held);
        }

        private void Settle()
        {
            // Up to 1000 frames to come down, then 30 more, half a second at 60 fps, so a landing
            // dip has passed too.
            for (int i = 0; i < 1000 && JumpApi.IsAirborne; i++) Frame();
            Run(30);
        }

        /// <summary>Jumps on Space and runs until touchdown: the apex and the frames aloft.</summary>
        private (float apex, int frames) Jump()
        {
            Frame(Key.Space);
            float apex = Y;
            // frames counts every call, the Space frame and the touchdown frame included; with
            // height 1 and gravity 20 the arc works out as √(2·20·1) ≈ 6.32 m/s up and 2·6.32/20 ≈
            // 0.63 s aloft, about 38 frames, which the height test expects.
            int frames = 1;
            for (; frames < 1000 && JumpApi.IsAirborne; frames++)
            {
                Frame();
                apex = Math.Max(apex, Y);
            }
            return (apex, frames);
        }

        /// <summary>The lowest the view sinks over the half second after touchdown.</summary>
        private float Dip()
        {
            // Starts at 0, so a landing with no dip returns exactly 0 and a dip returns a negative
            // height.
            float lowest = 0f;
            for (int i = 0; i < 30; i++)
            {
                Frame();
                lowest = Math.Min(lowest, Y);
            }
            // After the 30 frames the view has to be back on the floor.
            Assert.Equal(0f, Y);
            return lowest;
        }

        private T Add<T>(T addon) where T : IJumpAddon
        {
            // Remembered so Dispose unregisters it even when the test fails.
            JumpApi.Register(addon);
            _addons.Add(addon);
            return addon;
        }

        [Fact]
        public void Load_binds_the_cfg_clamped_patches_the_controller_and_logs()
        {
            Assert.Contains("[Info:Nivalis Jump] Nivalis Jump 1.0.1 loaded", LoadLog);
            Assert.Equal("space", Plugin.JumpKey.Value);
            Assert.Equal(0.5f, Plugin.JumpBuffer.Value);
            Assert.Equal(20f, Plugin.Gravity.Value);
            // The patches are checked through Harmony's own record: a postfix on ManualUpdate and
            // a prefix on UpdateMovement.
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(PlayerCharacterController).GetMethod("ManualUpdate")).Postfixes);
            Assert.NotEmpty(Harmony.GetPatchInfo(typeof(PlayerCharacterController).GetMethod("UpdateMovement")).Prefixes);
        }

        [Fact]
        public void Jump_key_reaches_the_configured_height_and_lands()
        {
            var (apex, frames) = Jump();
            Assert.InRange(apex, 0.9f, 1f);
            Assert.InRange(frames, 37, 39);
            Dip();
            Plugin.JumpHeight.Value = 2f;
            Plugin.Gravity.Value = 40f;
            // Height 2 under gravity 40 still has to peak just below 2 m, so the height holds
            // whatever the gravity.
            Assert.InRange(Jump().apex, 1.85f, 2f);
        }

        [Fact]
        public void Takeoff_carries_the_walking_speed()
        {
            Run(10, Key.W);
            Frame(Key.Space);
            Assert.True(JumpApi.IsAirborne);
            // Ten frames of W reach the stub's walking MaxSpeed of 4 m/s along +z, and that speed
            // becomes the air velocity at take-off.
            Assert.Equal(4f, JumpApi.AirVelocity.z, 0.01f);
        }

        [Fact]
        public void Jump_key_name_ignores_case_warns_once_when_unknown_and_changes_live()
        {
            // Lower-case "f" has to name Key.F; after the change Space no longer jumps.
            Plugin.JumpKey.Value = "f";
            Frame(Key.Space);
            Assert.False(JumpApi.IsAirborne);
            Frame(Key.F);
            Assert.True(JumpApi.IsAirborne);
            Settle();
            string log = Capture(() =>
            {
                Plugin.JumpKey.Value = "Nope";
                // Two frames with the bad name, yet the warning is expected only once, and Space
                // is used as the fallback.
                Frame();
                Frame(Key.Space);
            });
            Assert.Single(Regex.Matches(log, "\\[Warning:Nivalis Jump\\] Unknown jump key 'Nope', using Space"));
            Assert.True(JumpApi.IsAirborne);
        }

        [Fact]
        public void Mouse_wheel_jumps_only_when_enabled()
        {
            Frame(null, 1f);
            Assert.False(JumpApi.IsAirborne);
            Plugin.ScrollWheelJump.Value = true;
            // With the option on, a downward scroll of -1 jumps too.
            Frame(null, -1f);
            Assert.True(JumpApi.IsAirborne);
        }

        [Fact]
        public void Press_within_the_buffer_before_touchdown_jumps_on_landing_and_an_earlier_one_does_not()
        {
            var addon = Add(new MoveAddon());
            int frames = Jump().frames;
            Settle();
            Plugin.JumpBuffer.Value = 0.1f;
            // The buffer of 0.1 s is six frames at 60 fps; the second press is call frames - early
            // of an arc that touches down on call frames, so it comes 3 or 8 frames early, and
            // only 3/60 ≈ 0.05 s falls inside.
            foreach (int early in new[] { 3, 8 })
            {
                Frame(Key.Space);
                Run(frames - early - 2);
                Frame(Key.Space);
                Run(early);
                Assert.False(JumpApi.IsAirborne);
                // The buffered press fires on the first grounded frame, and the add-on is told it
                // is a take-off straight from landing.
                Frame();
                Assert.Equal(early == 3, JumpApi.IsAirborne);
                Assert.Equal(early == 3, addon.JustLanded);
                Settle();
            }
        }

        [Fact]
        public void Air_control_steers_keeps_momentum_turns_above_MaxSpeed_and_slides_along_walls()
        {
            // A 5 m jump keeps the player aloft through all the steering frames below.
            Plugin.JumpHeight.Value = 5f;
            Frame(Key.Space);
            Run(3, Key.D);
            // Air control of 6 m/s² over three frames of 1/60 s gives 0.3 m/s; the position moves
            // (0.1 + 0.2 + 0.3)/60 = 0.01 m.
            Assert.Equal(0.3f, JumpApi.AirVelocity.x, 0.001f);
            Assert.InRange(_pc.transform.position.x, 0.009f, 0.011f);
            // With no input and no drag the air velocity holds.
            Run(3);
            Assert.Equal(0.3f, JumpApi.AirVelocity.x, 0.001f);
            JumpApi.AirVelocity = new Vector3(0f, 0f, 6f);
            Run(10, Key.W);
            // 6 m/s is above MaxSpeed 4, yet holding W along it neither speeds it up nor cuts it
            // back; only D, across it, changes it.
            Assert.Equal(new Vector3(0f, 0f, 6f), JumpApi.AirVelocity);
            Frame(Key.D);
            Assert.True(JumpApi.AirVelocity.x > 0f);

            Settle();
            // The stub wall stops x at 10, so of (3, 0, 4) only the part into the wall is dropped,
            // and (5, 0, 0), all into it, becomes zero.
            _pc.transform.position = new Vector3(10f, 0f, 0f);
            Run(2);
            Frame(Key.Space);
            JumpApi.AirVelocity = new Vector3(3f, 0f, 4f);
            Frame();
            Assert.Equal(new Vector3(0f, 0f, 4f), JumpApi.AirVelocity);
            JumpApi.AirVelocity = new Vector3(5f, 0f, 0f);
            Frame();
            Assert.Equal(Vector3.zero, JumpApi.AirVelocity);
        }

        [Fact]
        public void Landing_dip_grows_with_the_impact_up_to_LandingDip_and_0_turns_it_off()
        {
            Jump();
            // A 1 m jump dips close to the full LandingDip of 0.08, a 0.1 m jump less, and
            // LandingDip 0 not at all.
            Assert.InRange(Dip(), -0.08f, -0.075f);
            Plugin.JumpHeight.Value = 0.1f;
            Jump();
            Assert.InRange(Dip(), -0.035f, -0.02f);
            Plugin.LandingDip.Value = 0f;
            Jump();
            Assert.Equal(0f, Dip());
        }

        [Theory]
        [InlineData("teleport")]
        [InlineData("disabled")]
        [InlineData("cannot move")]
        [InlineData("state")]
        [InlineData("driving")]
        [InlineData("aboard")]
        [InlineData("paused")]
        public void Teleport_or_the_game_taking_control_ends_the_jump_and_drops_a_buffered_press(string way)
        {
            // Jump, ten frames up, then a second press to buffer before the game takes over for
            // one frame.
            Frame(Key.Space);
            Run(10);
            Frame(Key.Space);
            BoatController driven = null;
            switch (way)
            {
                case "teleport": _pc.transform.position = new Vector3(5f, 0f, 0f); break;
                case "disabled": _pc.enabled = false; break;
                case "cannot move": _pc.CanMove = false; break;
                case "state": _pc.State = PlayerCharacterController.ControllerState.Cutscene; break;
                case "driving": driven = new BoatController(); break;
                case "aboard": _pc.boardedBoat = new BoatController(); break;
                case "paused": Time.timeScale = 0f; break;
            }
            // Paused means Time.timeScale 0, which makes the stub's frame time zero.
            Frame(driven, 0f);
            Assert.False(JumpApi.IsAirborne);
            Assert.Equal(0f, Y);
            _pc.enabled = true;
            _pc.CanMove = true;
            _pc.State = PlayerCharacterController.ControllerState.Normal;
            _pc.boardedBoat = null;
            Time.timeScale = 1f;
            // With everything back to normal, five frames without a jump show the buffered press
            // was dropped, not kept.
            Run(5);
            Assert.False(JumpApi.IsAirborne);
        }

        [Fact]
        public void Debug_logs_events_and_trace_logs_every_airborne_frame()
        {
            Plugin.DebugLog.Value = true;
            string log = Capture(() => Jump());
            Assert.Contains("Jump: 0.00 m/s", log);
            // Zero horizontal speed at both ends; the impact of about -6.3 m/s matches the 6.32
            // m/s take-off of a 1 m jump under gravity 20.
            Assert.Contains("Land: 0.00 m/s, impact -6.", log);
            Assert.DoesNotContain("air dt", log);
            Plugin.DebugLog.Value = false;
            Plugin.TraceLog.Value = true;
            int frames = 0;
            log = Capture(() => frames = Jump().frames);
            Assert.DoesNotContain("Jump:", log);
            // Tracing writes one "air dt" line for each frame Jump counted, and no event lines.
            Assert.Equal(frames, Regex.Matches(log, "air dt").Count);
        }

        [Fact]
        public void Settings_menu_gets_the_four_labels_the_hidden_Debug_section_and_order_0()
        {
            // Exactly one registration, since the static constructor loaded the plug-in once.
            var registration = Assert.Single(ModSettings.Registrations);
            Assert.Equal(new[] { "Jump Key", "Jump On Mouse Wheel", "Jump Height", "Jump Buffer" }, registration.Labels.Select(l => l.Value));
            Assert.Equal(new ConfigEntryBase[] { Plugin.JumpKey, Plugin.ScrollWheelJump, Plugin.JumpHeight, Plugin.JumpBuffer }, registration.Labels.Select(l => l.Key));
            Assert.Equal(new[] { "Debug" }, registration.HiddenSections);
            Assert.Equal(0, registration.Order);
        }

        [Fact]
        public void Api_Get_returns_the_first_enabled_addon_and_Register_keeps_one_entry()
        {
            Add(new MoveAddon { Enabled = false });
            var first = Add(new MoveAddon());
            var second = Add(new MoveAddon());
            // Registering first again must not add a second entry, or the single Unregister below
            // would leave a copy; Get skips the disabled add-on.
            JumpApi.Register(first);
            Assert.Same(first, JumpApi.Get<IJumpMovementAddon>());
            JumpApi.Unregister(first);
            Assert.Same(second, JumpApi.Get<IJumpMovementAddon>());
            JumpApi.Unregister(second);
            Assert.Null(JumpApi.Get<IJumpMovementAddon>());
        }

        [Fact]
        public void Api_reads_the_player_and_jump_and_sets_a_flat_air_velocity()
        {
            Frame(Key.Space);
            Assert.Same(_pc, JumpApi.CurrentPlayer);
            Assert.True(JumpApi.IsAirborne);
            Assert.True(JumpApi.JumpHeld());
            Assert.Equal(20f, JumpApi.Gravity);
            JumpApi.AirVelocity = new Vector3(3f, 5f, 4f);
            // The setter flattens the vertical part.
            Assert.Equal(new Vector3(3f, 0f, 4f), JumpApi.AirVelocity);
            Frame();
            Assert.False(JumpApi.JumpHeld());
            // One frame at 3 m/s moves x by 3/60 = 0.05 m; JumpHeld is false once Space is let go.
            Assert.Equal(0.05f, _pc.transform.position.x, 0.001f);
        }

        [Fact]
        public void Wish_input_is_WASD_relative_to_the_camera_else_the_game_direction_flat_and_clamped()
        {
            _pc.Camera = new Camera();
            _pc.Camera.transform.forward = new Vector3(1f, -1f, 0f);
            InputSystem.Update(new[] { Key.W, Key.D }, 0f);
            // The camera's forward (1, -1, 0) flattens to +x and its right to -z, so W plus D
            // gives (1, 0, -1)/√2 ≈ (0.7071, 0, -0.7071) with amount 1.
            JumpApi.GetWishInput(_pc, Vector3.zero, out Vector3 dir, out float amount);
            Assert.Equal(1f, amount);
            Assert.Equal(0.7071f, dir.x, 0.001f);
            Assert.Equal(-0.7071f, dir.z, 0.001f);
            InputSystem.Update(new Key[0], 0f);
            // With no keys held, the given game direction is used: (0, 5, 3) flattens to +z and
            // its length 3 is clamped to 1.
            JumpApi.GetWishInput(_pc, new Vector3(0f, 5f, 3f), out dir, out amount);
            Assert.Equal((new Vector3(0f, 0f, 1f), 1f), (dir, amount));
            // A direction as short as 0.0005 gives no direction at all.
            JumpApi.GetWishInput(_pc, new Vector3(0.0005f, 0f, 0f), out dir, out amount);
            Assert.Equal(Vector3.zero, dir);
        }

        [Fact]
        public void Movement_addon_auto_jumps_sets_takeoff_replaces_air_control_and_suppresses_the_dip()
        {
            var addon = Add(new MoveAddon { AutoJump = true, Takeoff = new Vector3(0f, 0f, 2f), SuppressLandingDip = true });
            // AutoJump leaves the ground without any key, and the add-on is told it was not a
            // take-off from landing.
            Frame();
            Assert.True(JumpApi.IsAirborne);
            Assert.False(addon.JustLanded);
            addon.AutoJump = false;
            Run(10, Key.D);
            // The add-on's take-off velocity stands, and its AirAccelerate, which returns the
            // velocity as is, keeps D from steering.
            Assert.Equal(new Vector3(0f, 0f, 2f), JumpApi.AirVelocity);
            Settle();
            // 2 m/s over about 0.63 s aloft carries the player more than 1 m along z.
            Assert.True(_pc.transform.position.z > 1f);
            Jump();
            Assert.Equal(0f, Dip());
        }

        [Fact]
        public void Physics_addon_drives_claimed_jumps_and_falls_and_a_throw_leaves_no_jump()
        {
            var physics = Add(new PhysicsAddon { Claim = true });
            // The take-off speed of a 1 m jump under doubled gravity peaks at v²/(2·2g) = 0.5 m.
            Assert.InRange(Jump().apex, 0.4f, 0.5f);
            Settle();
            physics.Claim = false;
            Assert.InRange(Jump().apex, 0.9f, 1f);
            Settle();
            physics.Fall = true;
            Plugin.DebugLog.Value = true;
            // WantsFall alone logs no fall; it takes Claim as well.
            Assert.DoesNotContain("Fall:", Capture(() => Run(2)));
            physics.Claim = true;
            Assert.Contains("Fall: 0.00 m/s", Capture(() => Frame()));

            physics.Fall = false;
            physics.Throw = true;
            // A throwing StepVertical is logged as an error and leaves the player grounded.
            string log = Capture(() => Frame(Key.Space));
            Assert.Contains("[Error:Nivalis Jump] System.InvalidOperationException", log);
            Assert.False(JumpApi.IsAirborne);
        }

        private sealed class MoveAddon : IJumpMovementAddon
        {
            public bool AutoJump;
            public Vector3? Takeoff;
            public bool JustLanded;

            public bool Enabled { get; set; } = true;
            public bool SuppressLandingDip { get; set; }

            public bool WantsAutoJump(PlayerCharacterController pc) => AutoJump;

            public Vector3 GetTakeoffVelocity(Vector3 groundVelocity, Vector3 landingVelocity, bool justLanded)
            {
                JustLanded = justLanded;
                return Takeoff ?? groundVelocity;
            }

            public Vector3 AirAccelerate(PlayerCharacterController pc, Vector3 velocity, Vector3 wishDir, float wishAmount, float dt) => velocity;
        }

        /// <summary>Moves the body itself under twice the given gravity, so its arcs are half as high.</summary>
        private sealed class PhysicsAddon : IJumpPhysicsAddon
        {
            public bool Claim;
            public bool Fall;
            public bool Throw;

            public bool Enabled => true;

            public bool ClaimJump(PlayerCharacterController pc) => Claim;

            public bool WantsFall(PlayerCharacterController pc) => Fall;

            public bool StepVertical(PlayerCharacterController pc, ref float verticalSpeed, float gravity, Vector3 wishDir, bool blocked, float dt)
            {
                if (Throw) throw new InvalidOperationException("step");
                verticalSpeed -= 2f * gravity * dt;
                pc.CharacterController.Move(new Vector3(0f, verticalSpeed * dt, 0f));
                // Reports landing only once the body is at the floor and still going down.
                return pc.transform.position.y <= 0f && verticalSpeed < 0f;
            }
        }
    }
}
