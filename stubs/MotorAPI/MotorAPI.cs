// Stand-in for MotorAPI, the mod that lets a body bring its own motor and camera mode.
using RoR2;
using RoR2.CameraModes;
using UnityEngine;

namespace MotorAPI
{
    public struct MotorParams { }

    public interface IMotor
    {
        bool isColliding { get; }
        bool isGrounded { get; }
        Vector3 velocity { get; }
        MotorParams motorParams { get; set; }
        bool ShouldJumpPadActivate(JumpVolume jumpPad);
    }

    public interface ICameraModeProvider
    {
        CameraModePlayerBasic playerCameraMode { get; }
        CameraModePlayerBasic spectatorCameraMode { get; }
    }

    /// <summary>Moves a body that this peer has no authority over; its Velocity follows the
    /// body's motion from one fixed step to the next.</summary>
    public class KccBodyMover : MonoBehaviour
    {
        Vector3 lastPosition;
        public Vector3 Velocity { get; private set; }

        public static void OnAuthorityUpdated(GameObject body, bool hasAuthority)
        {
            if (!body.TryGetComponent(out KccBodyMover mover)) mover = body.AddComponent<KccBodyMover>();
            mover.lastPosition = body.transform.position;
            mover.enabled = !hasAuthority;
        }

        void FixedUpdate()
        {
            Velocity = (transform.position - lastPosition) / Time.fixedDeltaTime;
            lastPosition = transform.position;
        }
    }
}
