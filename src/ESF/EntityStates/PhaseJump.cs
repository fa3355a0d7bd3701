/*
 * A short-range blink along the current movement velocity. After a windup, the authority teleports
 * the body by a collision-checked offset and switches to a winddown state. During the windup, an
 * endpoint marker follows the predicted landing spot each frame and an overlay material plays on
 * the model. The direction property reads velocity from the rigidbody on authority, or from a
 * KccBodyMover on other peers. The winddown state serializes a fresh network transform snapshot,
 * so remote copies jump straight to the new position and discard older snapshots.
 */
using System.Runtime.CompilerServices;
using Lanrania;
using EntityStates;
using KinematicCharacterController;
using MotorAPI;
using RoR2;
using RoR2.Networking;
using UnityEngine;
using UnityEngine.Networking;
namespace ESF.EntityStates {
	class EsfPhaseJump : EntityState {
		[SerializeField] public static GameObject endPointPrefab;
		[SerializeField] public static Material effectMaterial;
		static readonly ConfigVar<float> windup = new ConfigVar<float>("phasejump", "windup", 0.25f);
		static readonly ConfigVar<float> velocityMul = new ConfigVar<float>("phasejump", "velocitymul", 2f);
		static readonly ConfigVar<float> maxDistance = new ConfigVar<float>("phasejump", "maxdistance", 17.5f);

		private Vector3 direction {
			get {
				Vector3 velocity;
				if(isAuthority){
					velocity = rigidbody.velocity;
				} else if(kccBodyMover ?? (kccBodyMover = GetComponent<KccBodyMover>())){
					velocity = kccBodyMover.Velocity;
				} else {
					return Vector3.zero;
				}

				// Below 0.1 units per second there is no jump at all.
				if(velocity.sqrMagnitude < 0.01f){
					return Vector3.zero;
				}
				// For example, a velocity of 10 asks for 20, which at base move speed is clamped
				// to 17.5; at 1.2 times base speed the cap is 21, so 20 stands.
				return Vector3.ClampMagnitude(velocityMul * velocity, maxDistance*characterBody.moveSpeed/characterBody.baseMoveSpeed);
			}
		}
		RoR2.TemporaryOverlayInstance temporaryOverlay;
		GameObject endpoint;
		bool jumped;
		KccBodyMover kccBodyMover;
		public override void OnEnter() {
			base.OnEnter();
			PlayEffects();
			endpoint = UnityEngine.Object.Instantiate(endPointPrefab);

			// On the server only, holding the IncreasePrimaryDamage item grants two stacks per
			// jump.
			if(NetworkServer.active && characterBody.inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage) > 0) {
				characterBody.AddIncreasePrimaryDamageStack();
				characterBody.AddIncreasePrimaryDamageStack();
			}
		}
		public override void OnExit() {
			base.OnExit();
			// If the jump already happened, FixedUpdate has already ended the effects.
			if (!jumped) {
				EndEffects();
			}
		}
		public override void Update() {
			base.Update();
			if(endpoint){
				endpoint.transform.position = transform.position + GetJumpDelta(direction);
			}
		}
		public override void FixedUpdate() {
			base.FixedUpdate();
			if(fixedAge >= windup && !jumped) {
				if(isAuthority) {
					// SyncTransforms pushes the moved transform into the physics scene before any
					// further queries.
					transform.position += GetJumpDelta(direction);
					Physics.SyncTransforms();
					outer.SetState(new EsfPhaseJumpWinddown {
						fixedAge = fixedAge - windup
					});
				}
				// This runs on every peer once the windup passes, not only on authority.
				EndEffects();
				jumped = true;
			}
		}
		/// <summary>
		/// Returns the full offset when a raycast along it is clear and a box at the destination
		/// overlaps nothing but this body. Otherwise it shortens the offset to 95% of the nearest
		/// rigidbody sweep hit, or returns zero when the sweep finds nothing but a short backed-off
		/// sweep does.
		/// </summary>
		private Vector3 GetJumpDelta(Vector3 direction) {
			float distance = direction.magnitude;
			if(distance < 0.01f) {
				return default(Vector3);
			}
			if(!Physics.Raycast(transform.position, direction, distance, LayerIndex.collisionMasks[gameObject.layer])) {
				int overlapCount = HGPhysics.OverlapBox(out Collider[] overlaps, transform.position + direction + new Vector3(0f, 0.44f, 0.1f), new Vector3(3.7f, 1.5f, 5.5f), transform.rotation, LayerIndex.collisionMasks[gameObject.layer], QueryTriggerInteraction.Ignore);
				// The only overlap allowed is the body's own collider.
				if(overlapCount == 0 || (overlapCount == 1 && overlaps[0].gameObject == gameObject)) {
					// The pooled results array is returned on both paths.
					HGPhysics.ReturnResults(overlaps);
					return direction;
				}
				HGPhysics.ReturnResults(overlaps);
			}
			RaycastHit[] hits;
			if((hits = rigidbody.SweepTestAll(direction, distance, QueryTriggerInteraction.Ignore)).Length == 0) {
				Vector3 position = rigidbody.position;
				// The body is moved back 0.03 units against the direction and swept one unit; a
				// hit there cancels the jump. The original position is restored on both branches.
				rigidbody.position -= direction / distance * 0.03f;
				if(rigidbody.SweepTest(direction, out _, 1f, QueryTriggerInteraction.Ignore)) {
					rigidbody.position = position;
					return default(Vector3);
				}
				rigidbody.position = position;
			}
			if(hits.Length != 0) {
				float closestDistance = distance;
				for(int i = 0; i < hits.Length; i++) {
					// Hits on this body's own object are ignored, and the search starts from the
					// full distance.
					if(closestDistance > hits[i].distance && hits[i].collider.gameObject != gameObject) {
						closestDistance = hits[i].distance;
					}
				}
				// For example, with a distance of 10 and a nearest hit at 6, the offset is scaled
				// by 0.57 to a length of 5.7.
				direction *= closestDistance * 0.95f / distance;
			}
			return direction;
		}
		private void PlayEffects() {
			AkSoundEngine.PostEvent("lanrania_esf_phase_skimmer", gameObject);
			Transform modelTransform;
			if((modelTransform = GetModelTransform()) && modelTransform.TryGetComponent(out CharacterModel characterModel)) {
				temporaryOverlay = TemporaryOverlayManager.AddOverlay(gameObject);
				temporaryOverlay.duration = 0.25f;
				temporaryOverlay.originalMaterial = effectMaterial;
				temporaryOverlay.AddToCharacterModel(characterModel);
			}
		}
		private void EndEffects() {
			// The overlay is null when no CharacterModel was found, hence the null-conditional
			// call.
			temporaryOverlay?.Destroy();
			Destroy(endpoint);
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
	}
	/// <summary>
	/// Holds for the winddown time on authority, then returns to the main state, and carries the
	/// post-jump transform over the network.
	/// </summary>
	class EsfPhaseJumpWinddown : EntityState {
		static readonly ConfigVar<float> winddown = new ConfigVar<float>("phasejump", "winddown", 0.25f);
		override public void FixedUpdate() {
			base.FixedUpdate();
			if(fixedAge >= winddown && isAuthority) {
				outer.SetNextStateToMain();
			}
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.PrioritySkill;
		}
		public override void OnSerialize(NetworkWriter writer) {
			base.OnSerialize(writer);
			CharacterNetworkTransform networkTransform = GetComponent<CharacterNetworkTransform>();
			// The newest snapshot is rebuilt first, so the message carries the transform after the
			// teleport.
			networkTransform.newestNetSnapshot = networkTransform.BuildSnapshot();
			writer.Write(new CharacterNetworkTransformManager.CharacterUpdateMessage {
				gameObject = gameObject,
				newPosition = networkTransform.newestNetSnapshot.position,
				aimDirection = networkTransform.newestNetSnapshot.aimDirection,
				moveVector = networkTransform.newestNetSnapshot.moveVector,
				rotation = networkTransform.newestNetSnapshot.rotation,
				isGrounded = networkTransform.newestNetSnapshot.isGrounded,
				timestamp = networkTransform.newestNetSnapshot.serverTime,
				groundNormal = networkTransform.newestNetSnapshot.groundNormal
			});
		}
		public override void OnDeserialize(NetworkReader reader) {
			base.OnDeserialize(reader);
			CharacterNetworkTransformManager.CharacterUpdateMessage characterUpdateMessage = reader.ReadMessage<CharacterNetworkTransformManager.CharacterUpdateMessage>();
			CharacterNetworkTransform.Snapshot snapshot = new CharacterNetworkTransform.Snapshot {
				serverTime = characterUpdateMessage.timestamp,
				position = characterUpdateMessage.newPosition,
				moveVector = characterUpdateMessage.moveVector,
				aimDirection = characterUpdateMessage.aimDirection,
				rotation = characterUpdateMessage.rotation,
				isGrounded = characterUpdateMessage.isGrounded,
				groundNormal = characterUpdateMessage.groundNormal
			};
			transform.position = snapshot.position;
			if(NetworkClient.active) {
				// On clients, the snapshot's server time is advanced by the filtered round-trip
				// time.
				snapshot.serverTime += PlatformSystems.networkManager.filteredClientRttFixed;
			}
			CharacterNetworkTransform networkTransform = GetComponent<CharacterNetworkTransform>();
			// Older snapshots are cleared, so only the post-jump one is used.
			networkTransform.snapshots.Clear();
			networkTransform.PushSnapshot(snapshot);
		}
	}
}
