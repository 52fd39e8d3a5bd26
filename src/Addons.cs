/*
 * Declares the add-on contracts. Every add-on reports Enabled. Movement add-ons cover auto-jump,
 * takeoff velocity, air acceleration and the landing-dip switch. Physics add-ons can claim a jump,
 * request a fall and step vertical speed.
 */
using Nivalis;
using UnityEngine;

namespace NivalisJump;

public interface IJumpAddon
{
    bool Enabled { get; }
}

public interface IJumpMovementAddon : IJumpAddon
{
    bool WantsAutoJump(PlayerCharacterController pc);

    Vector3 GetTakeoffVelocity(Vector3 groundVelocity, Vector3 landingVelocity, bool justLanded);

    Vector3 AirAccelerate(PlayerCharacterController pc, Vector3 velocity, Vector3 wishDir, float wishAmount, float dt);

    bool SuppressLandingDip { get; }
}

public interface IJumpPhysicsAddon : IJumpAddon
{
    bool ClaimJump(PlayerCharacterController pc);

    bool WantsFall(PlayerCharacterController pc);

    /// <summary>
    /// verticalSpeed is passed by reference, so an implementation updates it in place as well as
    /// returning a bool.
    /// </summary>
    bool StepVertical(PlayerCharacterController pc, ref float verticalSpeed, float gravity, Vector3 wishDir, bool blocked, float dt);
}
