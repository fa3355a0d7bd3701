/*
 * Flies a rigidbody craft on whichever peer has authority over the ESFController on the same
 * object. Look input gathered between physics steps by AccumulateMouseInput is added to
 * accumulatedAv, clipped per axis so local spin stays under the configured maximum rates, and the
 * clipped surplus is parked in excessAv. Each FixedUpdate drains both through
 * ConsumeAccumulatedTorque into one local angular velocity change. Linear motion comes from
 * ApplyThrust under player control or ApplyAiInput under AI control; both partly cancel gravity
 * and then steer the controller's thruster angle through SetAngle.
 */
using Lanrania;
using KinematicCharacterController;
using MotorAPI;
using RoR2;
using System;
using UnityEngine;
using UnityEngine.Networking;

namespace ESF.Components
{
    /// <summary>
    /// Needs an ESFController beside the Rigidbody, because FixedUpdate reads it on every step.
    /// </summary>
    [RequireComponent(typeof(Rigidbody))]
    internal class ESFMotor : MonoBehaviour
    {
        // motor
        static readonly ConfigVar<float> maxForward = new("motor", nameof(maxForward), 140f);
        /// <summary>
        /// Speed along the craft's up axis beyond which upward thrust falls to the minInput
        /// fraction.
        /// </summary>
        static readonly ConfigVar<float> maxUp = new("motor", nameof(maxUp), 100f);
        static readonly ConfigVar<float> maxDown = new("motor", nameof(maxDown), 30f);
        
        /// <summary>
        /// Per-axis caps on local spin for pitch, roll and yaw, used by LimitTorque and
        /// ConsumeExcess; yaw also gets the controller's maxYawAdd.
        /// </summary>
        static readonly ConfigVar<float> maxPitch = new("motor", nameof(maxPitch), 2.75f);
        static readonly ConfigVar<float> maxRoll = new("motor", nameof(maxRoll), 3.333f);
        static readonly ConfigVar<float> maxYaw = new("motor", nameof(maxYaw), 0.6f);
        /// <summary>
        /// Per-second caps on the spin change applied in one step, as pitch, yaw, roll;
        /// ConsumeExcess multiplies them by deltaTime.
        /// </summary>
        static readonly ConfigVar<Vector3> maxLookAccel = new("motor", nameof(maxLookAccel), new Vector3(55f / 2f, 15f / 2f, 30f));

        static readonly ConfigVar<float> accelForward = new("motor", "Accel Forward", 45f);
        static readonly ConfigVar<float> accelUp = new("motor", "Accel Up", 40f);
        static readonly ConfigVar<float> accelReverse = new("motor", "Accel Reverse", 10f);
        static readonly ConfigVar<float> accelDown = new("motor", "Accel Down", 30f);
        
        static readonly ConfigVar<float> mouseMult = new("Input", "Mouse Multiplier", 1f, "Mouse sensitivity multiplier for torque", 0f, 10f);
        static readonly ConfigVar<float> keyMult = new("Input", "Key Multiplier", 1f, "Key sensitivity multiplier for torque", 0f, 10f);
        static readonly ConfigVar<float> accelPitch = new("Input", "Accel Pitch", 4f, "Pitch sensitivity", 0f, 10f);
        static readonly ConfigVar<float> accelRoll = new("Input", "Accel Roll", 4f, "Roll sensitivity", 0f, 10f);
        static readonly ConfigVar<float> accelYaw = new("Input", "Accel Yaw", 4f, "Yaw sensitivity", 0f, 10f);

        /// <summary>
        /// Fraction of gravity cancelled by an opposing acceleration, so at 0.7 only 30% of gravity
        /// still pulls the craft.
        /// </summary>
        static readonly ConfigVar<float> antiGrav = new("motor", nameof(antiGrav), 0.7f);
        /// <summary>
        /// Applied through multMove while boosting, which raises both thrust and the speed at which
        /// ThrustFromInput starts tapering.
        /// </summary>
        static readonly ConfigVar<float> sprintMult = new("motor", nameof(sprintMult), 1.6f);
        /// <summary>
        /// Lowest fraction of thrust kept once the speed reaches or passes the cap.
        /// </summary>
        static readonly ConfigVar<float> minInput = new("motor", nameof(minInput), 0.05f);
        /// <summary>
        /// Stored excess per axis is clamped to this multiple of that axis's max speed.
        /// </summary>
        static readonly ConfigVar<float> maxStored = new("motor", nameof(maxStored), 1f);
        /// <summary>
        /// Stored excess shrinks by this fraction per second, e.g. 2 × 0.02 s leaves 96% after one
        /// step.
        /// </summary>
        static readonly ConfigVar<float> excessLookDrag = new("motor", nameof(excessLookDrag), 2f);
        static readonly ConfigVar<float> antiDragMax = new("motor", nameof(antiDragMax), 0.75f);
        static readonly ConfigVar<float> antiDragRatio = new("motor", nameof(antiDragRatio), 0.4f);
        static readonly ConfigVar<bool> doAntiDrag = new("motor", nameof(doAntiDrag), true);

        private float multMove => boosting ? sprintMult : 1f;

        private Rigidbody rigidbody;
        private ESFController controller;
        internal bool boosting;
        /// <summary>
        /// Local-space angular velocity change waiting for the next FixedUpdate;
        /// ConsumeAccumulatedTorque sets it back to zero.
        /// </summary>
        private Vector3 accumulatedAv;
        /// <summary>
        /// Look rotation that LimitTorque cut off at the speed cap, fed back in later steps as
        /// headroom appears.
        /// </summary>
        internal Vector3 excessAv;
        /// <summary>
        /// Rate state that SmoothDampAngle carries from one SetAngle call to the next.
        /// </summary>
        private float thrusterVelocity = 0f;

        private void Awake()
        {
            rigidbody = GetComponent<Rigidbody>();
            controller = GetComponent<ESFController>();

            // Raised well above Unity's default limit of 7 rad/s, so the configured look rates are
            // not cut by the engine.
            rigidbody.maxAngularVelocity = 700f;
        }

        private void FixedUpdate()
        {
            if (!controller.hasAuthority) return;

            // Drained before the allowedInput check, so look input queued while input is not
            // allowed is dropped, not saved up.
            Vector3 accumulatedAngularImpulse = ConsumeAccumulatedTorque();
            if (controller.allowedInput)
            {
                if (controller.isPlayerControlled) ApplyThrust();
                else if (controller.isControlled) ApplyAiInput();
                // The vector is in local axes and is applied as a direct velocity change, so
                // inertia does not scale it.
                rigidbody.AddRelativeTorque(accumulatedAngularImpulse, ForceMode.VelocityChange);
            }
        }

        private void ApplyThrust()
        {
            // figure out force
            Vector3 velocity = rigidbody.velocity;

            Vector3 forward = transform.forward;
            Vector3 up = transform.up;

            Vector3 force;
            // Reverse thrust uses a speed cap of only 2% of maxForward, e.g. 140 × 0.02 = 2.8,
            // beyond which it tapers to minInput.
            if (controller.inputForward > 0f)
                force = ThrustFromInput(controller.inputForward * accelForward, maxForward, forward, velocity);
            else if (controller.inputForward < 0f)
                force = ThrustFromInput(-controller.inputForward * accelReverse, maxForward * 0.02f, -forward, velocity);
            else
                force = Vector3.zero;

            if (controller.inputUp)
                force += ThrustFromInput(accelUp * controller.accelUpMult, maxUp, up, velocity);
            if (controller.inputDown)
                force += ThrustFromInput(accelDown, maxDown, -up, velocity);

            // Subtracting antiGrav × gravity adds an upward acceleration, so the net pull becomes
            // (1 − antiGrav) × gravity.
            rigidbody.AddForce(force - (antiGrav * Physics.gravity), ForceMode.Acceleration);
            SetAngle(force);
        }

        /// <summary>
        /// Scales accel by boost and the controller multiplier, then tapers it by current speed
        /// along direction. Example: accel 45, maxSpeed 140, no boost, accelMult 1, 70 along
        /// direction → factor 1 − 70/140 = 0.5 → 22.5; at 140 or more the factor floors at 0.05 →
        /// 2.25. Boosting divides the speed by 1.6, so the effective cap becomes 224. Zero or
        /// backward motion along direction keeps full accel.
        /// </summary>
        private Vector3 ThrustFromInput(float accel, float maxSpeed, Vector3 direction, Vector3 velocity)
        {
            accel *= multMove * controller.accelMult;
            float direction_velocity = Vector3.Dot(direction, velocity);
            if (direction_velocity > 0f)
                accel *= Mathf.Max(1f - (direction_velocity / maxSpeed / multMove), minInput);

            return accel * direction;
        }

        private void SetAngle(Vector3 thrust)
        {
            // The upward bias means even zero thrust still gives an angle, pointing the thrusters
            // to hold the craft up.
            thrust -= 0.2f * antiGrav * Physics.gravity;
            // Signed angle from the thrust to the nose, measured about the craft's right axis.
            float angleForward = Vector3.SignedAngle(thrust, transform.forward, transform.right);
            float magnitude = thrust.magnitude;
            // The smoothing time is 3/√magnitude, so stronger thrust turns faster: a magnitude of
            // 9 takes about 1 s. The guard avoids dividing by zero.
            if (magnitude > 0.00001f)
                controller.currentThrusterAngle = Mathf.SmoothDampAngle(controller.currentThrusterAngle, angleForward, ref thrusterVelocity, 3f / Mathf.Sqrt(magnitude));
        }

        private void ApplyAiInput()
        {
            Vector3 aiLook = controller.aiLook;
            // The cross product is the turn axis; its length is the sine of the angle between the
            // nose and aiLook when both are unit length.
            Vector3 aiLookTorque = Vector3.Cross(transform.forward, aiLook);
            // Limits the turn to at most 0.005 rad per physics step.
            float angle = Mathf.Min(Mathf.Asin(aiLookTorque.magnitude), 0.005f);
            // Angular velocity that would cover that angle within one step.
            Vector3 targetAV = (aiLookTorque.normalized * angle) / Time.deltaTime;
            Quaternion toLocal = transform.rotation * rigidbody.inertiaTensorRotation;
            // Turns the target angular velocity into a torque by rotating it into the inertia
            // tensor's principal frame, scaling by the principal moments and rotating back.
            Vector3 torque = toLocal * Vector3.Scale(rigidbody.inertiaTensor, (Quaternion.Inverse(toLocal) * targetAV));
            // Doubles that torque and subtracts an impulse proportional to the current spin, which
            // damps leftover rotation.
            rigidbody.AddTorque((2f * torque) - (rigidbody.angularVelocity * 50f), ForceMode.Impulse);

            Vector3 force = multMove * controller.aiAccel * controller.aiMove;
            // Adds an upward push of half the AI acceleration unless the AI looks steeply down
            // (aiLook.y ≤ −0.3).
            if (aiLook.y > -0.3f)
                force.y += 0.5f * multMove * controller.aiAccel;
            
            rigidbody.AddForce(force - (antiGrav * Physics.gravity), ForceMode.Acceleration);
            SetAngle(force);
        }

        internal void AccumulateMouseInput(Vector2 mouseInput)
        {
            float maxYawAdd = controller.maxYawAdd;
            Vector3 additionalAv;
            // By default mouse y drives pitch and mouse x drives roll, while keys drive yaw scaled
            // by deltaTime. With swapYawRoll, mouse x drives yaw and keys drive roll. Example:
            // mouse y 6, multipliers 1, accelPitch 4 → −4 × 6 / 60 = −0.4.
            if (!Config.swapYawRoll)
            {
                additionalAv = new(
                    -1f / 60f * mouseMult * accelPitch * mouseInput.y,
                    5f * keyMult * (accelYaw + maxYawAdd) * controller.inputYaw * Time.deltaTime,
                    -1f / 60f * mouseMult * accelRoll * mouseInput.x
                    );
            }
            else
            {
                additionalAv = new(
                    -1f / 60f * mouseMult * accelPitch * mouseInput.y,
                    1f / 40f * mouseMult * (accelYaw + maxYawAdd) * mouseInput.x,
                    -6f * keyMult * accelRoll * controller.inputYaw * Time.deltaTime
                    );
            }
            Vector3 current_av = transform.InverseTransformDirection(rigidbody.angularVelocity);
            // Only mouse-driven axes store their clipped surplus: pitch always, yaw when swapped,
            // roll when not swapped.
            LimitTorque(ref additionalAv.x, 0, current_av, maxPitch, true);
            LimitTorque(ref additionalAv.y, 1, current_av, maxYaw + maxYawAdd, Config.swapYawRoll);
            LimitTorque(ref additionalAv.z, 2, current_av, maxRoll, !Config.swapYawRoll);

            // Several calls can add up before one FixedUpdate; LimitTorque counts what is already
            // accumulated, so the sum still respects the caps.
            accumulatedAv += additionalAv;
        }

        private Vector3 ConsumeAccumulatedTorque()
        {
            Vector3 av = transform.InverseTransformDirection(rigidbody.angularVelocity);
            // Estimates the spin Unity's angular drag removes in this step, for the anti-drag step
            // below.
            Vector3 drag = rigidbody.angularDrag * Time.deltaTime * av;

            void ConsumeExcess(int i, float maxSpeed)
            {
                // add excess
                float addedExcess = excessAv[i];
                // Passes as much stored excess as fits under the cap without storing again, then
                // removes that amount from the store.
                LimitTorque(ref addedExcess, i, av, maxSpeed, false);
                excessAv[i] -= addedExcess;
                excessAv[i] *= 1f - excessLookDrag * Time.deltaTime;

                float accumulatedAv = this.accumulatedAv[i];
                float localDrag = drag[i];

                // anti drag
                if (accumulatedAv * localDrag > 0f && doAntiDrag)
                {
                    if (Math.Sign(this.accumulatedAv[i]) > 0)
                        this.accumulatedAv[i] = accumulatedAv + (localDrag * Math.Min(antiDragMax, accumulatedAv / antiDragRatio));
                    else
                        this.accumulatedAv[i] = accumulatedAv + (localDrag * Math.Min(antiDragMax, -accumulatedAv / antiDragRatio));
                }

                float maxAccel;
                Vector3 value = maxLookAccel.value;
                maxAccel = value[i] * Time.deltaTime;
                // Clamps input plus released excess to the per-step limit, e.g. pitch 27.5 × 0.02
                // s = 0.55.
                this.accumulatedAv[i] = Math.Clamp(this.accumulatedAv[i] + addedExcess, -maxAccel, maxAccel);
            }

            ConsumeExcess(0, maxPitch);
            // The yaw cap includes maxYawAdd only while the controller reports isControlled.
            ConsumeExcess(1, maxYaw + (controller.isControlled ? controller.maxYawAdd : 0f));
            ConsumeExcess(2, maxRoll);

            Vector3 allAcceleration = accumulatedAv;
            accumulatedAv = Vector3.zero;
            return allAcceleration;
        }

        /// <summary>
        /// Works on one local axis i, treating current spin plus pending input as the spin. If
        /// input opposes the stored excess, the excess is cleared. If input pushes the same way and
        /// would pass max_speed, it is cut to the remaining headroom. Example: max 2.75, total 2.5,
        /// input 0.5 → 0.25/0.5 = 0.5, so 0.25 passes and 0.25 is stored when store_excess is set.
        /// Input opposing the spin passes unchanged.
        /// </summary>
        private void LimitTorque(ref float torque, int i, in Vector3 local_av, float max_speed, bool store_excess)
        {
            // reduce to hit max speed
            float pitch = torque;
            float total_av = local_av[i] + accumulatedAv[i];

            if (store_excess && pitch * excessAv[i] < 0f)
                excessAv[i] = 0f;

            if (pitch * total_av > 0f && (pitch + total_av) * (pitch + total_av) > max_speed * max_speed)
            {
                // store excess if in free look
                float adjusted = Math.Clamp((max_speed - Math.Abs(total_av)) / Math.Abs(pitch), 0f, 1f);
                if (store_excess)
                    excessAv[i] = Math.Clamp(excessAv[i] + (pitch * (1f - adjusted)), -maxStored * max_speed, maxStored * max_speed);

                torque *= adjusted;
            }
        }
    }
}
