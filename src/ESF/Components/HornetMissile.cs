/*
 * Guided projectile that on every peer raycasts along its owner's aim each frame to pick a target
 * point, which it marks with a light. On the peer with authority it turns toward that point and
 * accelerates along its nose up to a speed cap. On impact with anything except its owner's
 * hurtboxes it spawns an explosion effect, fires a blast attack, destroys itself locally and asks
 * the server to destroy the networked object through a hand-registered command. Its lifetime is
 * the time needed to cover 400 units at linear_speed.
 */
using Lanrania;
using MotorAPI;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ESF.Components
{
	internal class HornetMissile : NetworkBehaviour, IProjectileImpactBehavior
	{
		static readonly ConfigVar<float> cast_distance = new("hornet", nameof(cast_distance), Mathf.Infinity);
		static readonly ConfigVar<float> linear_speed = new("hornet", nameof(linear_speed), 100f);
		/// <summary>
		/// With the defaults this is 500 units/s², reaching the 100 speed cap in 0.2 s from rest.
		/// </summary>
		static readonly ConfigVar<float> linear_accel = new("hornet", nameof(linear_accel), 150f * 100f / 30f);
		static readonly ConfigVar<float> angular_speed = new("hornet", nameof(angular_speed), 300f);
		static readonly ConfigVar<float> angular_drag = new("hornet", nameof(angular_drag), 10f);
		static readonly ConfigVar<float> light_range = new("hornet", nameof(light_range), 1f);
		static readonly ConfigVar<float> light_intensity = new("hornet", nameof(light_intensity), 100f);
		static readonly ConfigVar<float> damage = new("hornet", nameof(damage), 9f);
		static readonly ConfigVar<float> force = new("hornet", nameof(force), 200f);
		static readonly ConfigVar<float> blast_radius = new("hornet", nameof(blast_radius), 4f);

		/// <summary>
		/// Id that links the registration in the static constructor with the message built by
		/// CallCmdDestroy; both must use the same value.
		/// </summary>
		private static int kCmdCmdDestroy = 535596262;

		/// <summary>
		/// Cloned once per missile in Start as a separate object, which OnDestroy removes.
		/// </summary>
		[SerializeField] private Light light_prefab;
		[HideInInspector] public GameObject explosion_effect;
		
		private ProjectileController controller;
		/// <summary>
		/// Taken from ProjectileController.owner in Start; Update and impact handling read its aim,
		/// damage and crit.
		/// </summary>
		internal CharacterBody owner;
		private Light light;
		private Rigidbody rigidbody;
		/// <summary>
		/// Written in Update and read by FixedUpdate's steering.
		/// </summary>
		private Vector3 target_direction;
		/// <summary>
		/// Cleared on the first handled impact, so later impacts before destruction do nothing.
		/// </summary>
		private bool alive = true;
		private float timer = 0f;

		static HornetMissile()
		{
			RegisterCommandDelegate(typeof(HornetMissile), kCmdCmdDestroy, InvokeCmdCmdDestroy);
			NetworkCRC.RegisterBehaviour("HornetMissile", 0);
		}

		private void Awake()
		{
			rigidbody = GetComponent<Rigidbody>();
			controller = GetComponent<ProjectileController>();
		}

		private void Start()
		{
			owner = controller.owner.GetComponent<CharacterBody>();

			light = Instantiate(light_prefab);

			// Only the authoritative peer sets the starting velocity to the owner's own: from its
			// rigidbody when the owner is local, otherwise from its KccBodyMover if it has one.
			if (Util.HasEffectiveAuthority(controller.netIdentity))
			{
				if (owner.hasEffectiveAuthority)
				{
					rigidbody.velocity = owner.rigidbody.velocity;
				}
				else
				{
					if (owner.TryGetComponent(out KccBodyMover mover))
						rigidbody.velocity = mover.Velocity;
				}
			}
		}

		private void OnDestroy()
		{
			Destroy(light?.gameObject);
		}

		private void Update()
		{
			// Uses the projectile layer's collision mask, so the ray stops on the same things the
			// missile would hit.
			if (Physics.Raycast(owner.aimOrigin, owner.inputBank.aimDirection, out RaycastHit raycast_hit, cast_distance, LayerIndex.projectile.collisionMask))
			{
				// Steers toward the point under the crosshair rather than parallel to the aim, so
				// the missile converges on it.
				target_direction = (raycast_hit.point - transform.position).normalized;
				if (light)
				{
					light.transform.position = raycast_hit.point;
					light.range = light_range;
					light.intensity = light_intensity;
					light.enabled = true;
				}
			}
			else
			{
				target_direction = owner.inputBank.aimDirection;
				if (light)
					light.enabled = false;
			}
		}

		private void FixedUpdate()
		{
			timer += Time.deltaTime;
			// Runs on every peer before the authority check; at the default speed the missile
			// lives 400/100 = 4 s.
			if (timer >= 400f / linear_speed)
				Destroy(gameObject);

			if (!Util.HasEffectiveAuthority(controller.netIdentity)) return;

			// The cross product gives the turn axis, with strength set by the sine of the
			// misalignment, so torque fades to zero as the nose lines up.
			Vector3 angular_velocity = Vector3.Cross(transform.forward, target_direction);
			rigidbody.AddTorque(angular_speed * angular_velocity, ForceMode.Acceleration);
			// Thrust always follows the current nose, so speed builds in the direction the missile
			// is turning toward.
			rigidbody.velocity = Accelerate(rigidbody.velocity, linear_accel * Time.deltaTime * transform.forward, linear_speed);
			rigidbody.angularDrag = angular_drag;
		}

		/// <summary>
		/// When the new speed passes max_speed there are two cases. If the speed was at or under
		/// the cap, the result is rescaled to exactly max_speed: 90 + 20 along one axis with cap
		/// 100 gives 100. If it was already over, for example after an outside push, the length is
		/// held at the old speed when the acceleration would raise it and left unchanged when it
		/// lowers it. The 1e-10 margin keeps a speed left at the cap by an earlier clamp in the
		/// first case.
		/// </summary>
		internal static Vector3 Accelerate(Vector3 velocity, Vector3 acceleration, float max_speed)
		{
			// accelerate while limiting the total velocity
			float max_speed_sqr = max_speed * max_speed;
			float speed_sqr = velocity.sqrMagnitude;
			Vector3 new_velocity = velocity + acceleration;
			float new_speed_sqr = new_velocity.sqrMagnitude;

			if (new_speed_sqr > max_speed_sqr)
			{
				if (speed_sqr > max_speed_sqr + 1e-10f)
				{
					// keep the same direction going, limit the length
					if (new_speed_sqr > speed_sqr)
						new_velocity *= MathF.Sqrt(speed_sqr / new_speed_sqr);
				}
				else
				{
					// keep the same acceleration, limit the velocity
					new_velocity *= max_speed / MathF.Sqrt(new_speed_sqr);
				}
			}
			return new_velocity;
		}

		public void OnProjectileImpact(ProjectileImpactInfo impact_info)
		{
			if (!alive || !Util.HasEffectiveAuthority(controller.netIdentity)) return;
			// Hits on the owner's own hurtboxes are ignored.
			if (impact_info.collider.TryGetComponent(out HurtBox hurt_box) && hurt_box.healthComponent == owner.healthComponent)
				return;

			if (explosion_effect)
				EffectManager.SpawnEffect(explosion_effect, new EffectData() { origin = transform.position, scale = blast_radius }, true);

            ProjectileDamage projectileDamage = GetComponent<ProjectileDamage>();
			// The blast deals damage × owner damage with no falloff, rolls crit from the owner's
			// crit chance, and takes colour and damage type from the ProjectileDamage on this
			// object.
			new BlastAttack()
			{
				position = transform.position,
				baseDamage = damage * owner.damage,
				baseForce = force,
				radius = blast_radius,
				attacker = controller.owner,
				inflictor = gameObject,
				teamIndex = controller.teamFilter.teamIndex,
				crit = Util.CheckRoll(owner.crit, owner.master),
				procChainMask = controller.procChainMask,
				procCoefficient = controller.procCoefficient,
				falloffModel = BlastAttack.FalloffModel.None,
				attackerFiltering = AttackerFiltering.NeverHitSelf,
				damageColorIndex = projectileDamage.damageColorIndex,
				damageType = projectileDamage.damageType,
			}.Fire();

			alive = false;
			// Asks the server to destroy the networked object, then removes it locally at once.
			CallCmdDestroy();
			Destroy(gameObject);
		}

        [Command]
        private void CmdDestroy()
        {
            Destroy(gameObject);
        }

		/// <summary>
		/// Server-side entry for an incoming CmdDestroy message; it refuses to run when no server
		/// is active.
		/// </summary>
		protected static void InvokeCmdCmdDestroy(NetworkBehaviour obj, NetworkReader reader)
		{
			if (!NetworkServer.active)
			{
				Debug.LogError("Command CmdDestroy called on client.");
				return;
			}
			((HornetMissile)obj).CmdDestroy();
		}

		/// <summary>
		/// A host runs the command directly. A remote client writes the command id and this
		/// object's netId and sends them on channel 0.
		/// </summary>
		public void CallCmdDestroy()
		{
			if (!NetworkClient.active)
			{
				Debug.LogError("Command function CmdDestroy called on server.");
				return;
			}
			if (isServer)
			{
				CmdDestroy();
				return;
			}
			NetworkWriter writer = new NetworkWriter();
			writer.Write((short)0);
			writer.Write((short)5);
			writer.WritePackedUInt32((uint)kCmdCmdDestroy);
			writer.Write(GetComponent<NetworkIdentity>().netId);
			SendCommandInternal(writer, 0, "CmdDestroy");
		}

		/// <summary>
		/// The missile keeps no synced state, so nothing is ever reported dirty or read back.
		/// </summary>
		public override bool OnSerialize(NetworkWriter writer, bool forceAll)
		{
			return false;
		}

		public override void OnDeserialize(NetworkReader reader, bool initialState)
		{
		}
    }
}
