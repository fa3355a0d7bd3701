/*
 * Plays the teleport-in visuals and sound, grants three seconds of hidden invincibility on the
 * server, and hands off to the main state on the first authority fixed tick.
 */
using RoR2;
using EntityStates;
using UnityEngine.Networking;
using UnityEngine;
namespace ESF.EntityStates {
	class SpawnState : BaseState {
		public override void OnEnter() {
			base.OnEnter();
			if (NetworkServer.active) {
				characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility, 3f);
			}
			// The teleport-out effect is added to the model found among the children, using the
			// teleporter spawn state's initial delay.
			TeleportOutController.AddTPOutEffect(gameObject.GetComponentInChildren<CharacterModel>(), 1f, 0f, SpawnTeleporterState.initialDelay);
			GameObject teleportEffectPrefab = Run.instance.GetTeleportEffectPrefab(gameObject);
			if (teleportEffectPrefab) {
				EffectManager.SimpleEffect(teleportEffectPrefab, base.transform.position, Quaternion.identity, transmit: false);
			}
			Util.PlaySound(SpawnTeleporterState.soundString, gameObject);
		}

		public override void FixedUpdate() {
			base.FixedUpdate();
			if (isAuthority) {
				outer.SetNextStateToMain();
			}
		}

		public override InterruptPriority GetMinimumInterruptPriority() {
			// The minimum interrupt priority is Death, the highest value set by any state here.
			return InterruptPriority.Death;
		}
	}
}
