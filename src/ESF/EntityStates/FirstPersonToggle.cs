/*
 * A scope state that moves the camera pivot to the controller's first-person pivot and applies the
 * serialized camera params as an override, undoing both on exit. Config.scopeToggle selects how
 * the state ends: toggle mode leaves on a fresh, unclaimed press of the secondary button, and hold
 * mode leaves once the key is released.
 */
using EntityStates;
using ESF.Components;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;
namespace ESF.EntityStates {
	class FirstPersonToggle : BaseSkillState {
		private const float cameraOverridePriority = 1f;
		private const float cameraTransitionDuration = 0f;
		private const string soundStringEnter = "Play_railgunner_m2_scope_in";
		private const string soundStringExit = "Play_railgunner_m2_scope_out";
		[SerializeField] public CharacterCameraParams cameraParams;
		private CameraTargetParams.CameraParamsOverrideHandle cameraParamsOverrideHandle;
		private ESFController esf;
		public override void OnEnter() {
			base.OnEnter();
			esf = gameObject.GetComponent<ESFController>();
			StartScopeParamsOverride(cameraTransitionDuration);
			Util.PlaySound(soundStringEnter, gameObject);
		}
		public override void OnExit() {
			EndScopeParamsOverride(cameraTransitionDuration);
			Util.PlaySound(soundStringExit, gameObject);
			base.OnExit();
		}
		public override void FixedUpdate(){
			base.FixedUpdate();
			if(Config.scopeToggle){
				if (isAuthority) {
					InputBankTest.ButtonState skill2 = inputBank.skill2;
					if (skill2.justPressed && !skill2.hasPressBeenClaimed) {
						outer.SetNextStateToMain();
						// The press is marked claimed so that other code checking the flag skips
						// this same press.
						inputBank.skill2.hasPressBeenClaimed = true;
					}
				}
			} else {
				if(isAuthority && !IsKeyDownAuthority()){
					outer.SetNextStateToMain();
				}
			}
		}
		private void StartScopeParamsOverride(float transitionDuration) {
			// The early return keeps a second override from stacking while a valid handle is held.
			if (cameraParamsOverrideHandle.isValid) {
				return;
			}
			cameraTargetParams.cameraPivotTransform = esf.firstPersonPivot;
			cameraParamsOverrideHandle = cameraTargetParams.AddParamsOverride(new CameraTargetParams.CameraParamsOverrideRequest {
				cameraParamsData = cameraParams.data,
				priority = cameraOverridePriority
			}, transitionDuration);
		}
		private void EndScopeParamsOverride(float transitionDuration) {
			if (cameraParamsOverrideHandle.isValid) {
				cameraTargetParams.cameraPivotTransform = esf.thirdPersonPivot;
				cameraTargetParams.RemoveParamsOverride(cameraParamsOverrideHandle, transitionDuration);
				// Resetting to default makes isValid false, so a later start can add a new
				// override and a repeated end does nothing.
				cameraParamsOverrideHandle = default(CameraTargetParams.CameraParamsOverrideHandle);
			}
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
	}
}
