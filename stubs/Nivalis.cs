// Stand-in for the game's player controller, which is not on these machines: the members the
// plug-in reads, and the two methods it patches, walking the player on WASD at MaxSpeed.
using Nivalis.Boat;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.InputSystem;

namespace Nivalis.Boat
{
    public class BoatController : MonoBehaviour
    {
    }
}

namespace Nivalis
{
    public class PlayerCharacterController : MonoBehaviour
    {
        public enum ControllerState
        {
            Normal,
            Cutscene
        }

        public PlayerCharacterController()
        {
            CharacterController = new CharacterController { transform = transform };
        }

        public bool CanMove { get; set; } = true;
        public ControllerState State { get; set; }
        public BoatController boardedBoat { get; set; }
        public Camera Camera { get; set; }
        public float MaxSpeed { get; set; } = 4f;
        public NavMeshAgent NavMesh { get; set; }
        public CharacterController CharacterController { get; }

        public void Move(Vector3 motion) => CharacterController.Move(motion);

        /// <summary>One frame of the game: the desired direction from WASD in world axes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ManualUpdate(BoatController drivenBoat)
        {
            Vector3 desired = Vector3.zero;
            var kb = Keyboard.current;
            if (kb != null)
            {
                if (kb[Key.W].isPressed) desired.z += 1f;
                if (kb[Key.S].isPressed) desired.z -= 1f;
                if (kb[Key.D].isPressed) desired.x += 1f;
                if (kb[Key.A].isPressed) desired.x -= 1f;
            }
            UpdateMovement(Time.unscaledDeltaTime * Time.timeScale, desired.normalized);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateMovement(float deltaTime, Vector3 desiredMoveDirection)
        {
            Move(desiredMoveDirection * (MaxSpeed * deltaTime));
        }
    }
}
