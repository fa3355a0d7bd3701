// Stand-in for the game's camera (RoR2, RoR2.CameraModes): the camera rig takes its target's
// camera mode from its ICameraModeProvider and runs it each frame; camera params blend plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using MotorAPI;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    public struct BlendableFloat
    {
        public float value;
        public BlendableFloat(float value) => this.value = value;
        public static implicit operator BlendableFloat(float value) => new(value);
    }
    public struct BlendableVector3 { public Vector3 value; public BlendableVector3(Vector3 value) => this.value = value; }
    public struct BlendableBool { public bool value; public BlendableBool(bool value) => this.value = value; }

    public struct CharacterCameraParamsData
    {
        public BlendableFloat fov, wallCushion, pivotVerticalOffset;
        public BlendableVector3 idealLocalCameraPos;
        public BlendableBool isFirstPerson;

        public static CharacterCameraParamsData basic => new()
        {
            fov = new(60f),
            wallCushion = new(0.1f),
            pivotVerticalOffset = new(1.6f),
            idealLocalCameraPos = new(new Vector3(0f, 0f, -5f)),
            isFirstPerson = new(false),
        };

        /// <summary>Moves dest toward src by alpha: alpha 1 copies src.</summary>
        public static void Blend(ref CharacterCameraParamsData src, ref CharacterCameraParamsData dest, float alpha)
        {
            float Lerp(float a, float b) => a + (b - a) * alpha;
            dest.fov.value = Lerp(dest.fov.value, src.fov.value);
            dest.wallCushion.value = Lerp(dest.wallCushion.value, src.wallCushion.value);
            dest.pivotVerticalOffset.value = Lerp(dest.pivotVerticalOffset.value, src.pivotVerticalOffset.value);
            dest.idealLocalCameraPos.value = dest.idealLocalCameraPos.value + (src.idealLocalCameraPos.value - dest.idealLocalCameraPos.value) * alpha;
            if (alpha >= 0.5f) dest.isFirstPerson.value = src.isFirstPerson.value;
        }
    }

    public class CharacterCameraParams : ScriptableObject
    {
        public CharacterCameraParamsData data = CharacterCameraParamsData.basic;
    }

    public class CameraTargetParams : MonoBehaviour
    {
        public struct CameraParamsOverrideRequest
        {
            public CharacterCameraParamsData cameraParamsData;
            public float priority;
        }

        public class CameraParamsOverride { public CameraParamsOverrideRequest request; }

        public struct CameraParamsOverrideHandle
        {
            public CameraParamsOverride target;
            public bool isValid => target != null;
        }

        public CharacterCameraParams cameraParams;
        public Transform cameraPivotTransform;
        public bool dontRaycastToPivot;
        public CharacterCameraParamsData currentCameraParamsData = CharacterCameraParamsData.basic;
        readonly List<CameraParamsOverride> overrides = new();

        void Awake() => Refresh();

        /// <summary>The override of highest priority takes the place of the body's params.</summary>
        void Refresh() => currentCameraParamsData = overrides.Count > 0
            ? overrides.OrderByDescending(o => o.request.priority).First().request.cameraParamsData
            : cameraParams ? cameraParams.data : CharacterCameraParamsData.basic;

        /// <summary>
        /// In this stub transitionDuration is ignored and Refresh applies the override at once,
        /// where the game blends the camera toward it over that time.
        /// </summary>
        public CameraParamsOverrideHandle AddParamsOverride(CameraParamsOverrideRequest request, float transitionDuration)
        {
            var added = new CameraParamsOverride { request = request };
            overrides.Add(added);
            Refresh();
            return new CameraParamsOverrideHandle { target = added };
        }

        /// <summary>
        /// In this stub the duration is ignored here too, so the params switch back at once instead
        /// of blending back as in the game.
        /// </summary>
        public void RemoveParamsOverride(CameraParamsOverrideHandle handle, float transitionDuration)
        {
            overrides.Remove(handle.target);
            Refresh();
        }
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public class BoolConVar
    {
        public bool value;
        public BoolConVar(bool value) => this.value = value;
    }

    /// <summary>The host's camera: each frame it runs its target's camera mode with the
    /// player's look input.</summary>
    public class CameraRigController : MonoBehaviour
    {
        public static BoolConVar enableSprintSensitivitySlowdown = new(true);
        public GameObject target;
        public bool isViewerControlled = true;
        public Vector2 lookInput;
        public float baseFov = 60f;
        public CameraState currentCameraState = new() { rotation = Quaternion.identity };
        public CameraModeBase cameraMode;
        object instanceData;

        /// <summary>How far the camera may go along the ray before a wall, less the cushion.</summary>
        public float Raycast(Ray ray, float maxDistance, float wallCushion)
            => Physics.Raycast(ray.origin, ray.direction, out RaycastHit hit, maxDistance + wallCushion, LayerIndex.collisionMasks[0])
                ? Mathf.Max(0f, hit.distance - wallCushion) : maxDistance;

        void Update()
        {
            if (!target) return;
            var provider = target.GetComponent<ICameraModeProvider>();
            var mode = provider == null ? cameraMode : isViewerControlled ? provider.playerCameraMode : provider.spectatorCameraMode;
            if (mode != cameraMode || instanceData == null)
            {
                cameraMode = mode;
                instanceData = mode.CreateInstanceData();
            }
            var body = target.GetComponent<CharacterBody>();
            var context = new CameraModeBase.CameraModeContext
            {
                cameraInfo = new() { cameraRigController = this, previousCameraState = currentCameraState, baseFov = baseFov },
                targetInfo = new() { target = target, isViewerControlled = isViewerControlled, targetParams = target.GetComponent<CameraTargetParams>(), isSprinting = body && body.isSprinting },
            };
            mode.CollectLookInputInternal(instanceData, in context, out var collected);
            mode.ApplyLookInputInternal(instanceData, in context, new CameraModeBase.ApplyLookInputArgs { lookInput = collected.lookInput });
            mode.UpdateInternal(instanceData, in context, out var result);
            currentCameraState = result.cameraState;
        }
    }
}

namespace RoR2.CameraModes
{
    public abstract class CameraModeBase
    {
        public struct CameraInfo
        {
            public CameraRigController cameraRigController;
            public CameraState previousCameraState;
            public float baseFov;
        }

        public struct TargetInfo
        {
            public GameObject target;
            public bool isViewerControlled, isSprinting, skillsAreDisabled, showSecondaryElectricity;
            public CameraTargetParams targetParams;
        }

        public struct CameraModeContext
        {
            public CameraInfo cameraInfo;
            public TargetInfo targetInfo;
        }

        public struct CollectLookInputResult { public Vector2 lookInput; }
        public struct ApplyLookInputArgs { public Vector2 lookInput; }

        public struct UpdateResult
        {
            public CameraState cameraState;
            public bool showSprintParticles, showDisabledSkillsParticles, showSecondaryElectricityParticles;
            public GameObject firstPersonTarget;
            public Vector3 crosshairWorldPosition;
        }

        public abstract object CreateInstanceData();
        public abstract void CollectLookInputInternal(object rawInstanceData, in CameraModeContext context, out CollectLookInputResult result);
        public abstract void ApplyLookInputInternal(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input);
        public abstract void UpdateInternal(object rawInstanceData, in CameraModeContext context, out UpdateResult result);
    }

    /// <summary>The stock orbit: the look input turns the camera's pitch and yaw.</summary>
    public class CameraModePlayerBasic : CameraModeBase
    {
        public struct PitchYawPair { public float pitch, yaw; }

        public class InstanceData
        {
            public float neutralFov, neutralFovVelocity, currentCameraDistance, cameraDistanceVelocity;
            public PitchYawPair pitchYaw;
        }

        public bool isSpectatorMode;

        public override object CreateInstanceData() => new InstanceData { neutralFov = 60f };

        public override void CollectLookInputInternal(object rawInstanceData, in CameraModeContext context, out CollectLookInputResult result)
            => result = new CollectLookInputResult { lookInput = context.cameraInfo.cameraRigController.lookInput };

        public override void ApplyLookInputInternal(object rawInstanceData, in CameraModeContext context, in ApplyLookInputArgs input)
        {
            var data = (InstanceData)rawInstanceData;
            data.pitchYaw.pitch = Mathf.Clamp(data.pitchYaw.pitch - input.lookInput.y, -89f, 89f);
            data.pitchYaw.yaw += input.lookInput.x;
        }

        public override void UpdateInternal(object rawInstanceData, in CameraModeContext context, out UpdateResult result)
        {
            var data = (InstanceData)rawInstanceData;
            result = default;
            result.cameraState.rotation = Quaternion.Euler(new Vector3(data.pitchYaw.pitch, data.pitchYaw.yaw, 0f));
            // In this stub the camera sits a fixed 5 units behind the target and ignores
            // targetParams, the pivot and walls; the game's basic mode places it from the target's
            // camera params and pulls it in before walls.
            result.cameraState.position = context.targetInfo.target.transform.position + result.cameraState.rotation * new Vector3(0f, 0f, -5f);
        }

        /// <summary>Where the crosshair points: along the camera's view from the pivot.</summary>
        protected void UpdateCrosshair(object rawInstanceData, in CameraModeContext context, ref CameraState cameraState, ref Vector3 pivotPosition, ref Vector3 crosshairWorldPosition)
        {
            Vector3 forward = cameraState.rotation * Vector3.forward;
            crosshairWorldPosition = Physics.Raycast(pivotPosition, forward, out RaycastHit hit, 1000f) ? hit.point : pivotPosition + forward * 1000f;
        }
    }
}
