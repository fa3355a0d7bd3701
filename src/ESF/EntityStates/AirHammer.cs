/*
 * A bullet skill in which any hit on a collider in the stopper mask spawns an explosion scaled by
 * distance. OnEnter takes the muzzle name from ESFController and, on authority, prebuilds a
 * BlastAttack before the base state runs. ModifyBullet installs HitCallback, which fills in and
 * fires that same blast for every qualifying hit.
 */
using System.Runtime.CompilerServices;
using Lanrania;
using EntityStates;
using ESF.Components;
using RoR2;
using UnityEngine;

namespace ESF.EntityStates {
	class AirHammer : GenericBulletBaseState {
		internal static GameObject blastEffectPrefab;
		static readonly ConfigVar<float> bleedChance = new ConfigVar<float>("airham", "bleedChance", 60);
		[SerializeField] public float blastRadius;
		BlastAttack blastAttack;
		public override void OnEnter() {
			ESFController esfController = gameObject.GetComponent<ESFController>();
			muzzleName = esfController.muzzleName;
			if (isAuthority) {
				blastAttack = new BlastAttack() {
					baseForce = force,
					radius = blastRadius,
					attacker = gameObject,
					teamIndex = teamComponent.teamIndex,
					procCoefficient = 1f,
					damageColorIndex = DamageColorIndex.Default,
					falloffModel = BlastAttack.FalloffModel.Linear,
					damageType = DamageTypeCombo.GenericPrimary,
					attackerFiltering = AttackerFiltering.NeverHitSelf
				};
			}
			base.OnEnter();
		}
		public override void ModifyBullet(BulletAttack bulletAttack) {
			bulletAttack.hitCallback = HitCallback;
			bulletAttack.damageType = DamageTypeCombo.GenericPrimary;
		}
		private bool HitCallback(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo) {
			bool returnShouldStop;
			// A blast is only triggered when the collider's layer bit is set in the bullet's
			// stopperMask; the callback returns the negation of this test.
			if (returnShouldStop = hitInfo.collider && (1 << hitInfo.collider.gameObject.layer & (int)bulletAttack.stopperMask) != 0) {
				EffectManager.SpawnEffect(blastEffectPrefab, new EffectData() {
					origin = hitInfo.point,
					scale = blastRadius
				}, true);
				// The factor falls linearly from 1 at a distance of 5 or less down to 0.25 at 25
				// or more. At 15, InverseLerp gives 0.5, so the blast deals 0.625 of the bullet's
				// damage.
				blastAttack.baseDamage = (0.25f + 0.75f * Mathf.Clamp01(Mathf.InverseLerp(25f, 5f, hitInfo.distance))) * bulletAttack.damage;
				// The blast shares the bullet's crit result rather than rolling its own.
				blastAttack.crit = bulletAttack.isCrit;
				blastAttack.procChainMask = Plugin.RollBleedMask(bleedChance, characterBody.master);
				blastAttack.position = hitInfo.point;
				blastAttack.Fire();
			}
			return !returnShouldStop;
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
	}
}
