/*
 * While the skill key is held, the authority peer draws a predicted drop arc from the bomb bay
 * each frame, and on release it spends stock and fires the bomb projectile. Update allocates a
 * temporary native array sized to the line renderer's point count and schedules a Burst job that
 * steps the arc into it. LateUpdate is hooked onto the application's late-update event in OnEnter;
 * it completes that job, copies the points into the line renderer and disposes the array. OnExit
 * unhooks the handler, destroys the renderer, and completes and disposes any job still pending.
 */
using System.Runtime.CompilerServices;
using BepInEx;
using Lanrania;
using EntityStates;
using ESF.Components;
using RoR2;
using RoR2.Projectile;
using Unity.Burst;
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace ESF.EntityStates {
	class AimBomb : BaseSkillState {
		public static string bombBayString;
		// prefabs
		[SerializeField] public GameObject projectilePrefab;
		// timers
		[SerializeField] public float rearmTime; 
		// misc
		[SerializeField] public float antiGravCoef;

		[SerializeField] public static GameObject lineRendererPrefab;
		private LineRenderer arcLineRenderer;
        private Transform bombBay;
		
		private NativeArray<Vector3> arcPathPositions;
		private JobHandle arcHandle;

		[BurstCompile]
		private struct CalcPathJob: IJob {
			private readonly float3 v0;
			private readonly float3 x0;
			private readonly float antiGravCoef;
			private readonly float dt;
			private readonly float3 gravity;
			private NativeArray<float3> pathPositions;
			internal CalcPathJob(Vector3 initialPosition, Vector3 velocity, float antiGravCoef, NativeArray<Vector3> pathPositions){
				x0 = initialPosition;
				v0 = velocity;

				this.antiGravCoef = antiGravCoef;
				// Read here on the main thread because the job cannot query Time or Physics.
				dt = Time.fixedDeltaTime;
				gravity = Physics.gravity;
				// Vector3 and float3 are both three floats, so this views the caller's memory as
				// float3 without copying; the job's writes land in the array the line renderer
				// later reads.
				this.pathPositions = pathPositions.Reinterpret<float3>();
			}
			public void Execute(){
				float3 currentVelocity = v0;
				float3 antiGrav = float3.zero;
				float3 gravityTick = dt*gravity;
				float peakGravForce = gravity.y;
				pathPositions[0] = x0;
				for(int x=1;x<pathPositions.Length;x++){
					if(currentVelocity.y < 0){
						// While falling, an upward term proportional to downward speed is applied,
						// and math.max caps that speed at gravity.y. With gravity.y = -20 and
						// coefficient 1, the net change per tick is dt*(-20 + 20) = 0 once
						// velocity.y reaches -20, so the term acts like a terminal velocity.
						antiGrav.y = dt*antiGravCoef*math.max(peakGravForce, currentVelocity.y);
						currentVelocity += gravityTick - antiGrav;
					} else {
						currentVelocity += gravityTick;
					}
					pathPositions[x] = pathPositions[x-1] + dt*currentVelocity;
				}
			}
		}
        public override void OnEnter() {
            base.OnEnter();
            if (isAuthority) {
				// Subscribed only on authority; OnExit unsubscribes under the same condition, so
				// the pair always matches.
				RoR2Application.onLateUpdate += LateUpdate;

				arcLineRenderer = GameObject.Instantiate(lineRendererPrefab).GetComponent<LineRenderer>();
                bombBay = modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild(bombBayString);
            }
        }

		public override void OnExit() {
			if(isAuthority){
				RoR2Application.onLateUpdate -= LateUpdate;

				if(arcLineRenderer){
					EntityState.Destroy(arcLineRenderer.gameObject);
				}

				// The array cannot be freed while a scheduled job may still write to it, so the
				// job is completed before the array is disposed.
				arcHandle.Complete();
				if(arcPathPositions.IsCreated){
					arcPathPositions.Dispose();
				}
			}
			base.OnExit();
		}

		/// <summary>
		/// This value multiplies damageStat, so the default of 22 gives 22 times the body's damage.
		/// </summary>
		static readonly ConfigVar<float> bombDamage = new ConfigVar<float>("bomb", "damage", 22);

		public override void Update(){
			base.Update();
			if(isAuthority){
				// A new array is made every frame; the LateUpdate of the same frame disposes it.
				arcPathPositions = new NativeArray<Vector3>(arcLineRenderer.positionCount, Allocator.TempJob, NativeArrayOptions.ClearMemory);
				// The launch velocity is the body's velocity with one unit per second subtracted
				// along the body's up axis.
				arcHandle = new CalcPathJob(bombBay.position, rigidbody.velocity - transform.up, antiGravCoef, arcPathPositions).Schedule();
			}
		}

		private void LateUpdate(){
			if(arcPathPositions.IsCreated){
				arcHandle.Complete();
				arcLineRenderer.SetPositions(arcPathPositions);
				arcPathPositions.Dispose();
			}
		}
		
        public override void FixedUpdate() {
            base.FixedUpdate();
			if(isAuthority && !IsKeyDownAuthority()){
				// Each release costs two stock.
				activatorSkillSlot.DeductStock(2);
				ProjectileManager.instance.FireProjectile(new FireProjectileInfo() {
					projectilePrefab = projectilePrefab,
					position = bombBay.position,
					rotation = bombBay.rotation,
					owner = gameObject,
					damage = damageStat*bombDamage,
					force = 100,
					crit = RollCrit()
				});
				outer.SetNextStateToMain();
			}
		}
		public override InterruptPriority GetMinimumInterruptPriority() {
			return InterruptPriority.Skill;
		}
	}
}
