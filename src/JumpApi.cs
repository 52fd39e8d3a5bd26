using Nivalis;
using UnityEngine;
using UnityEngine.InputSystem;

namespace NivalisJump
{
    /// <summary>
    /// Entry point for add-ons and for reading or steering jump state. Everything here is static,
    /// so it covers a single player controller at a time.
    /// </summary>
    public static class JumpApi
    {
        private static readonly System.Collections.Generic.List<IJumpAddon> Addons = new();

        public static void Register(IJumpAddon addon)
        {
            // Registering the same instance twice leaves one entry, but the log line is still
            // written each time.
            if (!Addons.Contains(addon))
                Addons.Add(addon);
            Plugin.Logger.LogInfo($"Jump addon registered: {addon.GetType().FullName}");
        }

        public static void Unregister(IJumpAddon addon)
        {
            Addons.Remove(addon);
        }

        /// <summary>
        /// Returns the first registered, enabled add-on of type T in registration order, or null
        /// when none qualifies. Disabled add-ons are skipped on every call, so toggling Enabled
        /// takes effect on the next lookup.
        /// </summary>
        public static T Get<T>() where T : class, IJumpAddon
        {
            foreach (var a in Addons)
                if (a is T t && a.Enabled)
                    return t;
            return null;
        }

        /// <summary>The currently running PlayerCharacterController instance (set each frame by the movement patch).</summary>
        public static PlayerCharacterController CurrentPlayer { get; internal set; }

        public static bool IsAirborne => JumpPatches.Airborne;

        /// <summary>Current jump velocity. Assignments are flattened to the horizontal plane;
        /// vertical motion is driven solely by jumps and gravity.</summary>
        public static Vector3 AirVelocity
        {
            get => JumpPatches.AirVelocity;
            // The y component is dropped, so setting (3, 5, 4) stores (3, 0, 4).
            set => JumpPatches.AirVelocity = new Vector3(value.x, 0f, value.z);
        }

        /// <summary>The current gravity constant. Read-only; change it through the config.</summary>
        public static float Gravity => Plugin.Gravity.Value;

        public static bool JumpHeld()
        {
            var kb = Keyboard.current;
            // Null when no keyboard is attached, so this reports false rather than throwing.
            return kb != null && kb[Plugin.GetJumpKey()].isPressed;
        }

        /// <summary>
        /// World-space wish direction and strength for this frame. Uses the WASD keys and the
        /// camera direction while a key is held; otherwise the character's own input.
        /// </summary>
        public static void GetWishInput(
            PlayerCharacterController pc, Vector3 gameDesired, out Vector3 wishDir, out float wishAmount)
        {
            float f = 0f;
            float r = 0f;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb[Key.W].isPressed) f += 1f;
                if (kb[Key.S].isPressed) f -= 1f;
                if (kb[Key.D].isPressed) r += 1f;
                if (kb[Key.A].isPressed) r -= 1f;
            }

            // Any WASD key overrides the game's desired direction and always gives full strength.
            if (f != 0f || r != 0f)
            {
                var camT = (pc.Camera != null) ? pc.Camera.transform : pc.transform;
                Vector3 fwd = camT.forward;
                fwd.y = 0f;
                fwd.Normalize();
                // This is fwd rotated 90 degrees about the vertical axis, the camera's flat right
                // vector. With fwd = (0, 0, 1), right = (1, 0, 0).
                Vector3 right = new Vector3(fwd.z, 0f, -fwd.x);
                var v = fwd * f + right * r;
                wishDir = v.normalized;
                wishAmount = 1f;
                return;
            }

            gameDesired.y = 0f;
            wishAmount = Mathf.Clamp01(gameDesired.magnitude);
            // Below the threshold the direction is zeroed so normalizing a near-zero vector can't
            // produce noise.
            wishDir = wishAmount > 0.001f ? gameDesired.normalized : Vector3.zero;
        }
    }
}
