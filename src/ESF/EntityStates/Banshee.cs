/*
 * A full-auto skill that fires bullets on a timer while the key is held. Each hit on a
 * stopper-mask collider produces a blast scaled by distance. A looping sound starts on enter and
 * stops on exit, and its attackSpeed parameter is refreshed together with the interval.
 * FixedUpdate accumulates time and fires every interval that has elapsed as one multi-bullet
 * BulletAttack, so high attack speeds lose no shots to the tick rate. The bullets deal zero
 * damage; all damage comes from the blast in HitCallback.
 */
using System.Runtime.CompilerServices;
using Lanrania;
using EntityStates;
using ESF.Components;
using RoR2;
using UnityEngine;
namespace ESF.EntityStates {
	class Banshee : BaseSkillState {
		internal static GameObject blastEffectPrefab;
		internal static GameObject tracerPrefab;
		static readonly ConfigVar<float> damage = new ConfigVar<float>("banshee", "damage", 0.935f);
		static readonly ConfigVar<float> baseAttackInterval = new ConfigVar<float>("banshee", "baseAttackInterval", 0.075f);
		static readonly ConfigVar<float> bleedChance = new ConfigVar<float>("banshee", "bleedChance", 60f);
		static readonly ConfigVar<float> spread = new ConfigVar<float>("banshee", "spread", 4f);
		static readonly ConfigVar<float> blastRadius = new ConfigVar<float>("banshee", "radius", 4f);

		public static string soundLoopBegin;
		public static string soundLoopStop;

		float attackInterval;
		float attackTimer;
		uint playingID;

		BulletAttack bulletAttack;
		BlastAttack blastAttack;

		public override void OnEnter() {
			base.OnEnter();
			playingID = AkSoundEngine.PostEvent(soundLoopBegin, gameObject); 
			UpdateAttackSpeed();
			// The timer starts 0.99 of a tick short of the interval, so the first FixedUpdate
			// reaches I + 0.01*dt and fires immediately.
			attackTimer = attackInterval - 0.99f * Time.fixedDeltaTime;

			if (isAuthority) {
				ESFController esfController = gameObject.GetComponent<ESFController>();
				bulletAttack = new BulletAttack {
					owner = gameObject,
					damageColorIndex = DamageColorIndex.Default,
					damageType = DamageTypeCombo.GenericPrimary,
					falloffModel = BulletAttack.FalloffModel.DefaultBullet,
					damage = 0,
					HitEffectNormal = false,
					procCoefficient = 1f,
					maxDistance = 130f,
					radius = 0.2f,
					minSpread = 0f,
					maxSpread = spread,
					muzzleName = esfController.muzzleName,
					tracerEffectPrefab = tracerPrefab,
					hitCallback = HitCallback
				};
				blastAttack = new BlastAttack() {
					baseForce = 100f,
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
		}
		public override void OnExit() {
			AkSoundEngine.PostEvent(soundLoopStop, gameObject);
			base.OnExit();
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			attackTimer += Time.fixedDeltaTime;
			if (attackTimer >= attackInterval) {
				// This counts every interval elapsed. For example, with an interval of 0.025 and a
				// timer of 0.06, two shots fire and 0.01 carries over. The count uses the interval
				// from before any attack-speed refresh, while the subtraction below uses the
				// refreshed interval.
				uint shotCount = (uint)(attackTimer / attackInterval);
				// Crit is re-read on each firing tick, so RollCrit in the blasts follows the
				// current stat.
				critStat = characterBody.crit;
				if (attackSpeedStat != characterBody.attackSpeed) {
					UpdateAttackSpeed();
				}
				attackTimer -= shotCount * attackInterval;
				Fire(shotCount);
			}
			if (isAuthority) {
				// The state also ends when the DisableAllSkills buff is present, even if the key
				// is still held.
				if (!IsKeyDownAuthority() || characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills)) {
					outer.SetNextStateToMain();
				}
			}
		}
		private void UpdateAttackSpeed() {
			attackSpeedStat = characterBody.attackSpeed;
			// For example, 0.075 / 1.5 attack speed gives one shot every 0.05 s.
			attackInterval = baseAttackInterval / attackSpeedStat;
			AkSoundEngine.SetRTPCValueByPlayingID("attackSpeed", Util.CalculateAttackSpeedRtpcValue(attackSpeedStat), playingID);
		}
		private void Fire(uint bulletCount) {
			if (isAuthority) {
				Ray aimRay = GetAimRay();
				bulletAttack.aimVector = aimRay.direction;
				bulletAttack.origin = aimRay.origin;
				bulletAttack.bulletCount = bulletCount;
				bulletAttack.Fire();
				// Called once per Fire, however many bullets that call contains.
				characterBody.OnSkillActivated(activatorSkillSlot);
			}
		}
		private bool HitCallback(BulletAttack bulletAttack, ref BulletAttack.BulletHit hitInfo) {
			bool returnShouldStop;
			if (returnShouldStop = hitInfo.collider && (1 << hitInfo.collider.gameObject.layer & (int)bulletAttack.stopperMask) != 0) {
				EffectManager.SpawnEffect(blastEffectPrefab, new EffectData {
					origin = hitInfo.point,
					scale = blastRadius
				}, true);
				// The factor falls from 1 at 15 units or less to 0.4 at 60 or more. At 37.5 it is
				// 0.7, giving 0.7 × damageStat × 0.935 with the defaults.
				blastAttack.baseDamage = (0.4f + 0.6f * Mathf.Clamp01(Mathf.InverseLerp(60f, 15f, hitInfo.distance))) * damageStat * damage;
				// Each blast rolls crit on its own.
				blastAttack.crit = RollCrit();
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
