/*
 * Drives the player and spectator camera for a body that carries an ESFMotor. Mouse look is handed
 * to the motor instead of turning the camera, and each update aligns the camera with the target's
 * own rotation. UpdateInternal takes the orbit point from CalculateRotatedPivotPosition. In third
 * person it then pushes the camera back along the ideal offset until a wall or a pitch-scaled
 * limit stops it; in first person the camera sits at the pivot. The smoothed neutral FOV and
 * camera distance are carried from frame to frame in the per-camera InstanceData. The two static
 * instances differ only in their spectator flag.
 */
using ESF.Components;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;

namespace ESF
{
    internal class CameraModeESF : CameraModePlayerBasic
    {
        internal static readonly CameraModeESF playerCamera = new()
        {
            isSpectatorMode = false
        };
        internal static readonly CameraModeESF spectatorCamera = new()
        {
            isSpectatorMode = true
        };

        public override void ApplyLookInputInternal(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input)
        {
            // Falls back to the standard behaviour when the viewer doesn't control the target or
            // the target has no ESFMotor, so those cases turn the camera the usual way.
            if (!context.targetInfo.isViewerControlled || !context.targetInfo.target || !context.targetInfo.target.TryGetComponent(out ESFMotor motor))
            {
                base.ApplyLookInputInternal(rawInstanceData, in context, in input);
                return;
            }
            // Input is only accumulated here; since UpdateInternal copies the target's rotation,
            // look input reaches the view only through the body's orientation.
            motor.AccumulateMouseInput(input.lookInput);
        }

        public override void UpdateInternal(object rawInstanceData, in CameraModeContext context, out UpdateResult result)
        {
            result = default;
            CameraRigController cameraRigController = context.cameraInfo.cameraRigController;
            InstanceData instanceData = (InstanceData)rawInstanceData;
            CameraTargetParams cameraTargetParams = context.targetInfo.targetParams;

            // Without a target, these previous values go out unchanged and the camera stays where
            // it was.
            Quaternion rotation = context.cameraInfo.previousCameraState.rotation;
            Vector3 position = context.cameraInfo.previousCameraState.position;

            CharacterCameraParamsData characterCameraParamsData = CharacterCameraParamsData.basic;
            // The FOV smoothed over earlier frames seeds the default, then the target's current
            // parameters are blended over it at full weight.
            characterCameraParamsData.fov = instanceData.neutralFov;
            float interpFov;
            bool firstPerson;
            if (cameraTargetParams)
            {
                CharacterCameraParamsData.Blend(ref cameraTargetParams.currentCameraParamsData, ref characterCameraParamsData, 1);
                interpFov = characterCameraParamsData.fov.value;
                firstPerson = cameraTargetParams.currentCameraParamsData.isFirstPerson.value;
            }
            else
            {
                interpFov = context.cameraInfo.baseFov;
                firstPerson = false;
            }
            // neutralFov eases toward the chosen FOV with a 0.2 second smoothing time and becomes
            // the default on the next frame; the result itself uses interpFov directly.
            instanceData.neutralFov = Mathf.SmoothDamp(instanceData.neutralFov, interpFov, ref instanceData.neutralFovVelocity, 0.2f, float.PositiveInfinity, Time.deltaTime);
            Vector3 rotatedPivotPosition = CalculateRotatedPivotPosition(in context, firstPerson);
            GameObject target = context.targetInfo.target;
            if (target)
            {
                // The camera takes the body's whole orientation, so the body's pitch and yaw carry
                // into the view, and its roll does too unless it is removed below.
                rotation = target.transform.rotation;

                if (!firstPerson && !Config.tpCameraRoll)
                    rotation = Quaternion.LookRotation(rotation * Vector3.forward, Vector3.up); // Remove roll by simple projection of the forward and upwards vectors of the camera

                if (!firstPerson)
                {
                    Vector3 localPosition = rotation * characterCameraParamsData.idealLocalCameraPos.value;
                    float maxDistance = localPosition.magnitude;
                    // Vector3.Angle gives 0 to 180 degrees between forward and world up. Level
                    // forward: 90, clamped term 0, factor 0.5, so distance is scaled by sqrt(0.5),
                    // about 0.71, e.g. an offset of 10 becomes 7.07. Forward straight up: angle 0,
                    // factor 1, distance 0 before the clamp. Straight down: factor 0, full
                    // distance.
                    float factorOutwardsPitch = (1 + Mathf.Clamp(Vector3.Angle(Vector3.up, rotation * Vector3.forward) - 90f, -90, 90f) / -90f) * 0.5f; // Pitching upwards reduces wall collision check distance. Pitch of 90 corresponds to a factor of 0; pitch of -90 corresponds to a factor of 1
                    maxDistance *= Mathf.Sqrt(1f - factorOutwardsPitch);
                    if (maxDistance < 0.25f) maxDistance = 0.25f; // Clamp to a minimum distance
                    // Casts from the pivot along the offset direction; the returned distance is
                    // the furthest the camera is allowed to sit this frame.
                    float wallDistance = cameraRigController.Raycast(new(rotatedPivotPosition, localPosition), maxDistance, characterCameraParamsData.wallCushion.value - 0.01f);
                    // Moving inward snaps at once and clears the velocity, so the distance never
                    // exceeds this frame's wall distance; moving outward eases back with a 0.2
                    // second smoothing time.
                    if (instanceData.currentCameraDistance >= wallDistance)
                    {
                        instanceData.currentCameraDistance = wallDistance;
                        instanceData.cameraDistanceVelocity = 0f;
                    }
                    else
                    {
                        instanceData.currentCameraDistance = Mathf.SmoothDamp(instanceData.currentCameraDistance, wallDistance, ref instanceData.cameraDistanceVelocity, 0.2f);
                    }
                    // Normalizing keeps only the offset's direction, and the smoothed distance
                    // sets how far along it the camera sits.
                    position = rotatedPivotPosition + localPosition.normalized * instanceData.currentCameraDistance;
                }
                else
                {
                    position = rotatedPivotPosition;
                }
            }
            result.cameraState.position = position;
            result.cameraState.rotation = rotation;
            result.cameraState.fov = interpFov;
            result.showSprintParticles = false;
            result.firstPersonTarget = null;
            result.showDisabledSkillsParticles = context.targetInfo.skillsAreDisabled;
            result.showSecondaryElectricityParticles = context.targetInfo.showSecondaryElectricity;
            // The base UpdateCrosshair receives the final camera state and the pivot to work out
            // the crosshair's world position.
            UpdateCrosshair(rawInstanceData, in context, ref result.cameraState, ref rotatedPivotPosition, ref result.crosshairWorldPosition);
        }

        /// <summary>
        /// Returns the point the camera orbits: the pivot transform (or the target's position)
        /// raised by the vertical pivot offset, then held on the target's side of any geometry in
        /// between. With no camera target params, it returns the previous camera position.
        /// </summary>
        private static Vector3 CalculateRotatedPivotPosition(in CameraModeContext context, bool firstPerson)
        {
            CameraRigController cameraRigController = context.cameraInfo.cameraRigController;
            CameraTargetParams cameraTargetParams = context.targetInfo.targetParams;

            Vector3 position = context.cameraInfo.previousCameraState.position;

            if (cameraTargetParams)
            {
                Vector3 targetPosition = cameraTargetParams.transform.position;
                Vector3 pivotOffset = new(0f, cameraTargetParams.currentCameraParamsData.pivotVerticalOffset.value, 0f);
                if (!firstPerson && Config.tpCameraRoll && context.targetInfo.target)
                {
                    // With third-person roll enabled, the vertical offset turns with the body, so
                    // the pivot sits above it in the body's own frame instead of the world's.
                    pivotOffset = context.targetInfo.target.transform.rotation * pivotOffset;
                }
                Vector3 pivotPosition = (cameraTargetParams.cameraPivotTransform ? cameraTargetParams.cameraPivotTransform.position : targetPosition) + pivotOffset;
                if (cameraTargetParams.dontRaycastToPivot)
                {
                    position = pivotPosition;
                }
                else
                {
                    Vector3 toPivot = pivotPosition - targetPosition;
                    Ray ray = new(targetPosition, toPivot);
                    // The ray runs from the target toward the pivot, so a wall between them stops
                    // the pivot short of it.
                    float maxDistance = cameraRigController.Raycast(ray, toPivot.magnitude, cameraTargetParams.currentCameraParamsData.wallCushion.value);
                    position = ray.GetPoint(maxDistance);
                }
            }

            return position;
        }

        // this collects the raw mouse input, we multiply sprint sensitivity
        public override void CollectLookInputInternal(object rawInstanceData, in CameraModeContext context, out CollectLookInputResult output)
        {
            base.CollectLookInputInternal(rawInstanceData, in context, out output);
            // The doubling only applies while sprinting with the game's sprint sensitivity
            // slowdown setting on, and it scales the value the base method already produced.
            if (context.targetInfo.isSprinting && CameraRigController.enableSprintSensitivitySlowdown.value)
                output.lookInput *= 2f;
        }
    }
}
