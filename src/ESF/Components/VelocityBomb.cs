/*
 * Bomb whose blast grows with impact speed. On the peer with authority it starts with its owner's
 * velocity, has part of its gravity cancelled while falling, and on a fast enough collision
 * detonates with damage and radius proportional to the relative speed. Clients send that speed to
 * the server through a hand-registered command, which rejects non-finite or negative values first.
 */
using Lanrania;
using MotorAPI;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace ESF.Components
{
	[RequireComponent(typeof(ProjectileDamage), typeof(ProjectileExplosion), typeof(Rigidbody))]
	internal class VelocityBomb : NetworkBehaviour
	{
		static readonly ConfigVar<float> radius = new("bomb", "radius", 12f);
		/// <summary>
		/// Collisions at or below this relative speed are ignored.
		/// </summary>
		static readonly ConfigVar<float> minSpeed = new("bomb", "minSpeed", 15f);

		/// <summary>
		/// Must match between the static registration and the message built in CallCmdDetonate.
		/// </summary>
		private static int kCmdCmdDetonate = -1132361537;

		public float antiGravCoef;

		public ProjectileExplosion explosion;

		public Rigidbody rigidBody;

		static VelocityBomb()
		{
			RegisterCommandDelegate(typeof(VelocityBomb), kCmdCmdDetonate, InvokeCmdCmdDetonate);
			NetworkCRC.RegisterBehaviour("VelocityBomb", 0);
		}

		private void Awake()
		{
			// Finds the nearest ESFController within 25 units and turns off collisions with all of
			// its hurtboxes, so the bomb passes through that craft.
			Collider collider = GetComponent<Collider>();
			ESFController target = null;
			float nearest = 25f;
			foreach (ESFController esf in InstanceTracker.GetInstancesList<ESFController>())
			{
				float distance = Vector3.Distance(transform.position, esf.transform.position);
				if (distance < nearest)
				{
					nearest = distance;
					target = esf;
				}
			}
			if (target)
			{
				foreach (HurtBox hurtbox in target.characterBody.hurtBoxGroup.hurtBoxes)
				{
					Physics.IgnoreCollision(collider, hurtbox.collider);
				}
			}
		}

		private void Start()
		{
			if (Util.HasEffectiveAuthority(netIdentity))
			{
				Rigidbody ownerRigidbody = explosion.projectileController.owner.GetComponent<Rigidbody>();
				// Starts at the owner's velocity plus one unit per second along the owner's down
				// axis.
				rigidBody.velocity = ownerRigidbody.velocity - ownerRigidbody.transform.up;
			}
		}

		private void OnCollisionEnter(Collision collision)
		{
			if (Util.HasEffectiveAuthority(netIdentity))
			{
				float speed = collision.relativeVelocity.magnitude;
				if (speed > minSpeed)
				{
					if (NetworkServer.active)
					{
						Detonate(speed);
					}
					else
					{
						CallCmdDetonate(speed);
					}
					// Deactivated on this peer after detonating or sending, so further collisions
					// cannot trigger it again.
					gameObject.SetActive(false);
					log.info($"bomb impacted with v = {speed * 3.6f:0}");
				}
			}
		}

		private void FixedUpdate()
		{
			if (Util.HasEffectiveAuthority(netIdentity))
			{
				// reduce gravity when falling
				float verticalVelocity = rigidBody.velocity.y;
				// While falling, the upward acceleration is antiGravCoef times the smaller of the
				// fall speed and gravity's magnitude, since gravity's y is negative. Example: a
				// fall speed of 5 gives antiGravCoef × 5.
				if (verticalVelocity < 0f)
					rigidBody.AddForce(new Vector3(0, -antiGravCoef * Mathf.Max(Physics.gravity.y, verticalVelocity), 0), ForceMode.Acceleration);
			}
		}

		private void Detonate(float speed)
		{
			// setup explosion
			float coefficient = speed / 30;
			// Both scale with speed / 30: 45 gives a coefficient of 1.5 and radius 18; a hit just
			// over 15 gives about 0.5 and radius 6.
			explosion.blastDamageCoefficient = coefficient;
			explosion.blastRadius = coefficient * radius;
			// explode
			explosion.Detonate();
		}

        [Command]
        private void CmdDetonate(float speed)
        {
			// The speed arrives from a client, so NaN, infinity and negatives are refused before
			// they reach the blast size.
			if (!float.IsFinite(speed) || speed < 0f)
				return;
			Detonate(speed);
        }

		protected static void InvokeCmdCmdDetonate(NetworkBehaviour obj, NetworkReader reader)
		{
			if (!NetworkServer.active)
			{
				Debug.LogError("Command CmdDetonate called on client.");
				return;
			}
			((VelocityBomb)obj).CmdDetonate(reader.ReadSingle());
		}

		/// <summary>
		/// A host runs the command directly. A remote client appends the speed to the id and netId
		/// and sends them on channel 0.
		/// </summary>
		public void CallCmdDetonate(float speed)
		{
			if (!NetworkClient.active)
			{
				Debug.LogError("Command function CmdDetonate called on server.");
				return;
			}
			if (isServer)
			{
				CmdDetonate(speed);
				return;
			}
			NetworkWriter writer = new NetworkWriter();
			writer.Write((short)0);
			writer.Write((short)5);
			writer.WritePackedUInt32((uint)kCmdCmdDetonate);
			writer.Write(GetComponent<NetworkIdentity>().netId);
			writer.Write(speed);
			SendCommandInternal(writer, 0, "CmdDetonate");
		}

		public override bool OnSerialize(NetworkWriter writer, bool forceAll)
		{
			return false;
		}

		public override void OnDeserialize(NetworkReader reader, bool initialState)
		{
		}
    }
}
