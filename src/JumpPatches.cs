/*
 * Adds jumping to the player controller through Harmony patches on ManualUpdate and
 * UpdateMovement. The ManualUpdate prefix removes last frame's visual height offset, checks
 * whether movement is allowed, buffers jump input and starts a jump or fall. While airborne, the
 * game's UpdateMovement is skipped and AirMove moves the player horizontally instead. The postfix
 * then advances vertical motion, either as an offset above the ground height the game produced or
 * through a physics addon, and on the ground it tracks velocity and plays a landing dip. All state
 * is held in static fields shared with JumpApi.
 */
using HarmonyLib;
using Nivalis;
using Nivalis.Boat;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisJump
{
    [HarmonyPatch(typeof(PlayerCharacterController))]
    internal static class JumpPatches
    {
        /// <summary>
        /// Set by StartJump or a claimed StartFall and cleared by Land or ResetState; while it is
        /// true, UpdateMovement is replaced by AirMove.
        /// </summary>
        internal static bool Airborne;
        internal static Vector3 AirVelocity;

        /// <summary>
        /// True when a physics addon claimed the jump: vertical motion then comes from the addon
        /// and the real position, and no offset is written.
        /// </summary>
        private static bool _physicsJump;
        /// <summary>
        /// In offset mode, _airY is the character's absolute height integrated from _verticalSpeed,
        /// and _offset is how far the written position sits above _groundY, the ground height the
        /// game computed.
        /// </summary>
        private static float _airY;
        private static float _verticalSpeed;
        private static float _offset;
        private static float _groundY;

        /// <summary>
        /// Zero on the frame after landing, so the prefix relies on _justLanded for that frame.
        /// </summary>
        private static int _groundedFrames;
        // Last position we wrote: a large horizontal move away from it between frames means an
        // external system moved the player, and the jump state is reset.
        private static Vector3 _lastAppliedPos;

        /// <summary>
        /// Seconds left during which an earlier press still starts a jump once the player is
        /// grounded.
        /// </summary>
        private static float _bufferTimer;
        private static Vector3 _wishDir;      // world-space wish direction this frame
        /// <summary>
        /// Set by AirMove when the move covered less than 90% of the requested horizontal distance.
        /// </summary>
        private static bool _blocked;

        private static Vector3 _prevGroundPos;
        private static bool _hasPrevGroundPos;
        private static Vector3 _groundVelocity;
        private static bool _justLanded;
        private static Vector3 _landingVelocity; // horizontal velocity at the moment of contact

        /// <summary>
        /// Landing compression state: _dipSpeed is the negative impact speed and _dipOmega is the
        /// damping rate.
        /// </summary>
        private static bool _dipActive;
        private static float _dipTime;
        private static float _dipSpeed;
        private static float _dipOmega;

        [HarmonyPrefix]
        [HarmonyPatch("ManualUpdate")]
        private static void ManualUpdatePrefix(PlayerCharacterController __instance, BoatController drivenBoat)
        {
            // Exceptions are logged rather than thrown, so the game's update still runs.
            try
            {
                JumpApi.CurrentPlayer = __instance;
                Transform t = __instance.transform;
                float offsetBefore = _offset;
                if (_offset != 0f || (Airborne && _physicsJump))
                {
                    // External movement (teleportation, respawn, scene transitions) shows up as a
                    // large horizontal move since our last frame; otherwise the visual offset is
                    // removed by restoring the ground Y before the game moves the player.
                    Vector3 pos = t.position;
                    Vector3 delta = pos - _lastAppliedPos;
                    float moved = new Vector2(delta.x, delta.z).magnitude;
                    // Normal frame moves are far smaller: at 10 m/s and 60 fps a frame covers
                    // about 0.17 m.
                    if (moved > 2f)
                    {
                        if (Plugin.DebugLog.Value)
                            Plugin.Logger.LogInfo($"Reset: player moved {moved:F2} m between frames");
                        ResetState();
                        // Keeps a jump started this frame from adding an offset from the discarded
                        // state.
                        offsetBefore = 0f;
                    }
                    else if (_offset != 0f)
                    {
                        if (Plugin.DebugLog.Value && Mathf.Abs(delta.y) > 0.001f)
                            Plugin.Logger.LogInfo($"External move between frames: dy {delta.y:F3}, dxz {moved:F3}");
                        // The game's movement then starts from the real ground height, not the
                        // raised or dipped one.
                        pos.y = _groundY;
                        SetPosition(t, pos);
                    }
                    // Cleared in every branch; the postfix writes a fresh offset if one is still
                    // needed.
                    _offset = 0f;
                }
                if (!CanJump(__instance, drivenBoat))
                {
                    if (Airborne || _dipActive)
                    {
                        if (Plugin.DebugLog.Value)
                            Plugin.Logger.LogInfo("Reset: movement disabled by the game");
                        // Ending a jump or dip when the game takes control keeps the offset from
                        // persisting into cutscenes or boats.
                        ResetState();
                    }
                    // Dropping the buffer stops a press made while movement was disabled from
                    // firing later.
                    _bufferTimer = 0f;
                    return;
                }

                // Unscaled time is usable because CanJump already rejects a zero time scale.
                float dt = Time.unscaledDeltaTime;
                // For example, a 0.1 s buffer at 60 fps stays positive for about six frames, so a
                // press just before touching ground still jumps.
                if (JumpPressed()) _bufferTimer = Plugin.JumpBuffer.Value;
                else _bufferTimer -= dt;

                var movement = JumpApi.Get<IJumpMovementAddon>();
                bool wantsJump = _bufferTimer > 0f || (movement != null && movement.WantsAutoJump(__instance));
                // _justLanded lets a jump start on the first frame after landing, whereas a fall
                // needs at least one full grounded frame.
                bool grounded = !Airborne && (_justLanded || _groundedFrames > 0);
                if (grounded && wantsJump)
                    StartJump(__instance, movement, offsetBefore);
                else if (grounded && _groundedFrames > 0)
                {
                    var physics = JumpApi.Get<IJumpPhysicsAddon>();
                    if (physics != null && physics.WantsFall(__instance))
                        StartFall(__instance, physics);
                }
                // Only the first prefix after Land sees the flag, and StartJump reads it before it
                // is cleared.
                _justLanded = false;
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError(e);
            }
        }

        [HarmonyPrefix]
        [HarmonyPatch("UpdateMovement")]
        private static bool UpdateMovementPrefix(PlayerCharacterController __instance, float deltaTime, Vector3 desiredMoveDirection)
        {
            // Returning true lets the game's UpdateMovement run; false skips it, even when AirMove
            // threw.
            if (!Airborne) return true;
            try
            {
                AirMove(__instance, deltaTime, desiredMoveDirection);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError(e);
            }
            return false;
        }

        [HarmonyPostfix]
        [HarmonyPatch("ManualUpdate")]
        private static void ManualUpdatePostfix(PlayerCharacterController __instance)
        {
            try
            {
                Transform t = __instance.transform;
                float dt = Time.unscaledDeltaTime;
                if (!Airborne)
                {
                    Vector3 p = t.position;
                    _groundedFrames++;
                    TrackGroundVelocity(p, dt);
                    // The dip is recomputed each frame on top of the game's ground position.
                    if (_dipActive)
                        ApplyOffset(t, p, UpdateDip(dt));
                    return;
                }

                if (_physicsJump)
                    PhysicsAirStep(__instance, t, dt);
                else
                    OffsetAirStep(t, dt);
            }
            catch (System.Exception e)
            {
                Plugin.Logger.LogError(e);
                ResetState();
            }
        }

        private static void OffsetAirStep(Transform t, float dt)
        {
            Vector3 pos = t.position;
            float ground = pos.y;

            // Speed is updated before height. With gravity 20 and a jump speed of 6.93 m/s, the
            // first 1/60 s step gives about 6.60 m/s and raises _airY by 0.11 m.
            _verticalSpeed -= Plugin.Gravity.Value * dt;
            _airY += _verticalSpeed * dt;
            if (Plugin.TraceLog.Value)
                Plugin.Logger.LogInfo($"air dt {dt:F4} ground {ground:F3} air {_airY:F3} vy {_verticalSpeed:F2} speed {AirVelocity.magnitude:F2}");

            // Requiring non-positive speed keeps a rising jump from landing when the ground under
            // it rises.
            if (_airY <= ground && _verticalSpeed <= 0f)
            {
                Land(t, pos);
                return;
            }
            ApplyOffset(t, pos, _airY - ground);
        }

        private static void PhysicsAirStep(PlayerCharacterController pc, Transform t, float dt)
        {
            var physics = JumpApi.Get<IJumpPhysicsAddon>();
            // Without an addon the jump ends at once; the addon updates the vertical speed by ref
            // and returns whether it landed.
            bool landed = physics == null || physics.StepVertical(pc, ref _verticalSpeed, Plugin.Gravity.Value, _wishDir, _blocked, dt);
            Vector3 pos = t.position;
            // The prefix's teleport check compares the next frame's position against this one.
            _lastAppliedPos = pos;
            if (Plugin.TraceLog.Value)
                Plugin.Logger.LogInfo($"phys dt {dt:F4} y {pos.y:F3} vy {_verticalSpeed:F2} speed {AirVelocity.magnitude:F2} blocked {_blocked}");
            if (landed) Land(t, pos);
        }

        private static void ApplyOffset(Transform t, Vector3 groundPos, float offset)
        {
            // Recorded so the next prefix can put the player back at _groundY before the game
            // moves it.
            _offset = offset;
            _groundY = groundPos.y;
            groundPos.y += offset;
            SetPosition(t, groundPos);
            _lastAppliedPos = groundPos;
        }

        private static void SetPosition(Transform t, Vector3 position)
        {
            t.position = position;
            // Pushes the new transform into the physics scene so colliders and casts see it before
            // the next query.
            Physics.SyncTransforms();
        }

        private static bool CanJump(PlayerCharacterController pc, BoatController drivenBoat)
        {
            return pc.enabled
                   && pc.CanMove
                   && pc.State == PlayerCharacterController.ControllerState.Normal
                   && drivenBoat == null
                   && pc.boardedBoat == null
                   && Time.timeScale > 0f;
        }

        private static void StartJump(PlayerCharacterController pc, IJumpMovementAddon movement, float currentOffset)
        {
            // An addon can shape takeoff speed from the ground velocity, the last landing velocity
            // and whether the player just landed.
            AirVelocity = movement != null
                ? movement.GetTakeoffVelocity(_groundVelocity, _landingVelocity, _justLanded)
                : _groundVelocity;
            var physics = JumpApi.Get<IJumpPhysicsAddon>();
            _physicsJump = physics != null && physics.ClaimJump(pc);
            Airborne = true;
            _groundedFrames = 0;
            // currentOffset is negative during a dip, so the jump starts from the dipped height
            // without a snap.
            _airY = pc.transform.position.y + (_dipActive ? currentOffset : 0f);
            _dipActive = false;
            // v = sqrt(2 g h) peaks exactly at JumpHeight: with gravity 20 and height 1.2 it gives
            // about 6.93 m/s.
            _verticalSpeed = Mathf.Sqrt(2f * Plugin.Gravity.Value * Plugin.JumpHeight.Value);
            _bufferTimer = 0f;
            _lastAppliedPos = pc.transform.position;
            if (Plugin.DebugLog.Value)
                Plugin.Logger.LogInfo($"Jump: {AirVelocity.magnitude:F2} m/s{(_physicsJump ? " (physics)" : "")}");
        }

        private static void StartFall(PlayerCharacterController pc, IJumpPhysicsAddon physics)
        {
            // Assigned even if the claim fails, in which case the player stays grounded.
            AirVelocity = _groundVelocity;
            _physicsJump = physics.ClaimJump(pc);
            if (!_physicsJump) return;
            Airborne = true;
            _groundedFrames = 0;
            _dipActive = false;
            _verticalSpeed = 0f;
            _lastAppliedPos = pc.transform.position;
            if (Plugin.DebugLog.Value)
                Plugin.Logger.LogInfo($"Fall: {AirVelocity.magnitude:F2} m/s");
        }

        private static void Land(Transform t, Vector3 groundPos)
        {
            float impact = _verticalSpeed;
            Airborne = false;
            _physicsJump = false;
            _offset = 0f;
            _justLanded = true;
            _groundedFrames = 0;
            // Kept for the next takeoff, which may happen on the very next frame.
            _landingVelocity = AirVelocity;
            _groundVelocity = AirVelocity;
            _verticalSpeed = 0f;
            // Seeds ground tracking so the first grounded velocity is measured from the landing
            // point.
            _prevGroundPos = groundPos;
            _hasPrevGroundPos = true;
            var movement = JumpApi.Get<IJumpMovementAddon>();
            if (movement == null || !movement.SuppressLandingDip)
                StartDip(impact);
            // UpdateDip(0) returns zero, so this writes no height change but records _groundY and
            // _lastAppliedPos for the next prefix.
            if (_dipActive)
                ApplyOffset(t, groundPos, UpdateDip(0f));
            if (Plugin.DebugLog.Value)
                Plugin.Logger.LogInfo($"Land: {AirVelocity.magnitude:F2} m/s, impact {impact:F2} m/s");
        }

        private static void StartDip(float impactSpeed)
        {
            // Critically damped dip: the offset starts at zero, reaches full depth at
            // t = 1/omega and then recovers to the ground.
            float depth = Mathf.Min(Plugin.LandingDip.Value, -impactSpeed * 0.015f);
            if (depth < 0.002f) { _dipActive = false; return; }
            _dipSpeed = impactSpeed;   // initial downward velocity of the compression
            // The offset v0·t·e^(−ωt) is lowest at t = 1/ω with value v0/(ω·e); setting that to
            // −depth gives ω. With -8 m/s and 0.12 m, ω ≈ 24.5, bottoming out at about 0.04 s.
            _dipOmega = -impactSpeed / (depth * Mathf.Exp(1f));
            _dipTime = 0f;
            _dipActive = true;
        }

        private static float UpdateDip(float dt)
        {
            _dipTime += dt;
            // After seven time constants the remaining factor e^(−7) is under 0.1%.
            if (_dipTime * _dipOmega > 7f) // after seven time constants the dip has settled
            {
                _dipActive = false;
                return 0f;
            }
            // Negative because _dipSpeed is negative, so the character is lowered.
            return _dipSpeed * _dipTime * Mathf.Exp(-_dipOmega * _dipTime);
        }

        private static void AirMove(PlayerCharacterController pc, float dt, Vector3 desired)
        {
            JumpApi.GetWishInput(pc, desired, out _wishDir, out float wishAmount);
            _blocked = false;

            var movement = JumpApi.Get<IJumpMovementAddon>();
            if (movement != null)
                AirVelocity = movement.AirAccelerate(pc, AirVelocity, _wishDir, wishAmount, dt);
            else if (wishAmount > 0.001f)
            {
                // Without an addon the player steers toward the wish direction at MaxSpeed, but a
                // faster player keeps their speed and only turns. The turn rate is AirControl in
                // m/s².
                Vector3 target = _wishDir * (pc.MaxSpeed * wishAmount);
                if (AirVelocity.magnitude > target.magnitude)
                    target = _wishDir * AirVelocity.magnitude;
                AirVelocity = Vector3.MoveTowards(AirVelocity, target, Plugin.AirControl.Value * dt);
            }
            // A zero step still updates velocity but moves nothing.
            if (dt <= 0f) return;

            Transform t = pc.transform;
            Vector3 before = t.position;
            Vector3 d = AirVelocity * dt;
            // During a physics jump without a navmesh agent the CharacterController is moved
            // directly; otherwise the controller's own Move is used.
            CharacterController cc = (_physicsJump && pc.NavMesh == null) ? pc.CharacterController : null;
            if (cc != null && cc.enabled)
                cc.Move(d);
            else
                pc.Move(d);
            // Only horizontal travel is compared, so slopes or steps that change height do not
            // count as blocking.
            Vector3 moved = t.position - before;
            moved.y = 0f;
            float expected = d.magnitude;
            float actual = moved.magnitude;
            if (expected > 0.0001f && actual < expected * 0.9f)
            {
                _blocked = true;
                Vector3 velocityBefore = AirVelocity;
                // The velocity is projected onto the direction actually travelled, so the player
                // slides along walls: 10 m/s into a 45° wall leaves about 7.07 m/s. A complete
                // stop zeroes it.
                AirVelocity = actual > 0.0001f
                    ? moved.normalized * Mathf.Max(0f, Vector3.Dot(AirVelocity, moved.normalized))
                    : Vector3.zero;
                if (Plugin.DebugLog.Value)
                    Plugin.Logger.LogInfo($"Blocked: moved {actual:F3} of {expected:F3} m, speed {velocityBefore.magnitude:F2} -> {AirVelocity.magnitude:F2}");
            }
        }

        private static void TrackGroundVelocity(Vector3 p, float dt)
        {
            if (_hasPrevGroundPos && dt > 0f)
            {
                Vector3 v = (p - _prevGroundPos) / dt;
                v.y = 0f;
                // 2500 is 50 squared, so speeds above 50 m/s are treated as teleports.
                _groundVelocity = v.sqrMagnitude < 2500f ? v : Vector3.zero; // ignore teleport-sized jumps
            }
            _prevGroundPos = p;
            _hasPrevGroundPos = true;
        }

        /// <summary>
        /// Clears the flight, dip, buffer and ground tracking, so the next frame starts with no
        /// measured ground velocity.
        /// </summary>
        private static void ResetState()
        {
            Airborne = false;
            AirVelocity = Vector3.zero;
            _physicsJump = false;
            _offset = 0f;
            _verticalSpeed = 0f;
            _groundVelocity = Vector3.zero;
            _hasPrevGroundPos = false;
            _justLanded = false;
            _groundedFrames = 0;
            _dipActive = false;
            _bufferTimer = 0f;
        }

        private static bool JumpPressed()
        {
            var kb = Keyboard.current;
            // Only the press edge counts, so holding the key does not repeat jumps.
            if (kb != null && kb[Plugin.GetJumpKey()].wasPressedThisFrame) return true;
            if (Plugin.ScrollWheelJump.Value)
            {
                var mouse = Mouse.current;
                // When enabled, scrolling in either direction counts as a press.
                if (mouse != null && Mathf.Abs(mouse.scroll.ReadValue().y) > 0.01f) return true;
            }
            return false;
        }
    }
}
