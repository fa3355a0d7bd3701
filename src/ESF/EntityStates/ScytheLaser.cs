/*
 * A three-state burst: a charge scaled by attack speed, a fire state that shoots a fixed number of
 * bullets at an interval, and a winddown. All three share the charge and shoot sound strings and a
 * PrioritySkill minimum interrupt. Time past each state's deadline is handed to the next state's
 * constructor, so the total timing does not drift with the tick length.
 */
using System.Runtime.CompilerServices;
using Lanrania;
using EntityStates;
using ESF.Components;
using RoR2;
using UnityEngine;
namespace ESF.EntityStates {
	abstract class ScytheLaserBase : BaseState {

        public static string soundCharge;
        public static string soundShoot;

		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
	}
	class ScytheLaserCharge : ScytheLaserBase {
		static readonly ConfigVar<float> baseDuration = new ConfigVar<float>("scythelaser", "chargeduration", 0.3f);

		float duration;
		public override void OnEnter() {
			base.OnEnter();
			duration = baseDuration / attackSpeedStat;
            Util.PlayAttackSpeedSound(soundCharge, gameObject, attackSpeedStat);
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			if (fixedAge >= duration && isAuthority) {
				// The overshoot past the charge time becomes the fire state's starting timer.
				outer.SetNextState(new ScytheLaserFire(fixedAge - duration));
			}
		}
	}
	class ScytheLaserFire : ScytheLaserBase {
		static readonly ConfigVar<float> damage = new ConfigVar<float>("scythelaser", "damage", 1.3f);
		static readonly ConfigVar<float> force = new ConfigVar<float>("scythelaser", "force", 70f);
		static readonly ConfigVar<float> spread = new ConfigVar<float>("scythelaser", "spread", 1f);
		static readonly ConfigVar<float> baseInterval = new ConfigVar<float>("scythelaser", "interval", 0.07f);
		static readonly ConfigVar<int> maxAttacks = new ConfigVar<int>("scythelaser", "count", 6);

		internal static GameObject tracerPrefab;
		internal static GameObject hitEffectPrefab;
		float interval;
		float timer;
		/// <summary>
		/// Read from config each time a state is constructed, so each burst starts with the full
		/// count.
		/// </summary>
		int attacksLeft = maxAttacks;
		BulletAttack bulletAttack;
		// for when the charge state ends with excess fixedAge
		internal ScytheLaserFire(float excessTime) {
			timer = excessTime;
		}
		public ScytheLaserFire() { }
		public override void OnEnter() {
			base.OnEnter();
			interval = baseInterval / attackSpeedStat;
			// The timer starts at excess + interval, so the first tick fires. For example, 0.01 +
			// 0.07 plus a 0.02 tick gives 0.1, which fires one shot and leaves 0.03.
			timer += interval;

			if (isAuthority) {
				ESFController esfController = gameObject.GetComponent<ESFController>();
				bulletAttack = new BulletAttack {
					owner = gameObject,
					damageColorIndex = DamageColorIndex.Default,
					damageType = DamageTypeCombo.GenericPrimary,
					damage = damage*characterBody.damage,
					force = force,
					procCoefficient = 1f,
					maxDistance = 150f,
					radius = 0.3f,
					minSpread = 0f,
					maxSpread = spread,
					muzzleName = esfController.muzzleName,
					hitEffectPrefab = hitEffectPrefab,
					tracerEffectPrefab = tracerPrefab
				};
			}
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			timer += Time.fixedDeltaTime;
			if (timer >= interval && attacksLeft > 0) {
				// Several shots may fall due in one tick; no more than the shots left are fired.
				int shotCount = System.Math.Min((int)(timer / interval), attacksLeft);
				timer -= shotCount * interval;
				attacksLeft -= shotCount;
				Fire((uint)shotCount);
			}
			if (attacksLeft <= 0 && isAuthority) {
				// The leftover timer, which is under one interval past the last shot, is passed on
				// to shorten the winddown.
				outer.SetNextState(new ScytheLaserWindDown(timer));
			}
		}
		private void Fire(uint bulletCount) {
			// Fire runs on every peer, so the shot sound plays everywhere, while bullets are only
			// fired on authority.
			Util.PlaySound(soundShoot, gameObject);
			if (isAuthority) {
				Ray aimRay = GetAimRay();
				bulletAttack.aimVector = aimRay.direction;
				bulletAttack.origin = aimRay.origin;
				bulletAttack.bulletCount = bulletCount;
				// One crit roll covers all the bullets fired in this call.
				bulletAttack.isCrit = RollCrit();
				bulletAttack.Fire();
			}
		}
	}
	class ScytheLaserWindDown : ScytheLaserBase {
		static readonly ConfigVar<float> baseDuration = new ConfigVar<float>("scythelaser", "winddowntime", 0.4f);
		float duration;
		public ScytheLaserWindDown() { }
		internal ScytheLaserWindDown(float excessTime) {
			// Stored negated so that the addition in OnEnter subtracts it; for example, 0.4 / 1 -
			// 0.03 gives 0.37.
			duration = -excessTime;
		}
		public override void OnEnter() {
			base.OnEnter();
			// The time already past the last shot is taken off the winddown.
			duration += baseDuration / attackSpeedStat;
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			if(fixedAge >= duration && isAuthority) {
				outer.SetNextStateToMain();
			}
		}
	}
}
