/*
 * Fires one projectile from the muzzle child on entry, then holds the state for an interval scaled
 * by attack speed before returning to the main state. Projectile damage is damageStat times the
 * configured multiplier.
 */
using System.Runtime.CompilerServices;
using Lanrania;
using EntityStates;
using ESF.Components;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
namespace ESF.EntityStates {
	class FireHornet : BaseState {
		static readonly ConfigVar<float> damage = new ConfigVar<float>("hornet", "damage", 9f);
		static readonly ConfigVar<float> interval = new ConfigVar<float>("hornet", "interval", 0.5f);
		static readonly ConfigVar<float> force = new ConfigVar<float>("hornet", "force", 200f);
		[SerializeField] public static GameObject projectile_prefab;
		float duration;
		public override void OnEnter() {
			base.OnEnter();
			// For example, 0.5 / 2 attack speed locks the state for 0.25 s.
			duration = interval/characterBody.attackSpeed;

			if (isAuthority) {
				ESFController esfController = GetComponent<ESFController>();
				// The muzzle is looked up by the name held in ESFController, so the model's
				// ChildLocator must list a child with that name.
				Transform muzzle = modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild(esfController.muzzleName);
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo {
					projectilePrefab = projectile_prefab,
					position = muzzle.position,
					rotation = muzzle.rotation,
					owner = gameObject,
					damage = damageStat*damage,
					force = force,
					crit = RollCrit()
				});
			}
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			if (fixedAge >= duration && isAuthority) {
				outer.SetNextStateToMain();
			}
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
	}
}
