/*
 * Flies a character body on a Rigidbody. At Start it applies the current skin's colliders,
 * hurtboxes and death sound, and it exposes clamped input and stat-derived multipliers as internal
 * properties. It keeps the thruster angle in step across the network through a Command and a
 * ClientRpc. Impulses and displacements from the game go to the Rigidbody, and a server without
 * authority forwards impulses to clients. Out-of-bounds handling has two parts: ShouldOobTeleport
 * collects zones, and the authoritative FixedUpdate counts a timer down while a collected zone
 * still triggers, then teleports the body.
 */
using BepInEx.Configuration;
using Lanrania;
using RoR2.CameraModes;
using RoR2;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using MotorAPI;
using KinematicCharacterController;
using RoR2.UI;

namespace ESF.Components
{
    /// <summary>
    /// Order 2 runs this script's Update and FixedUpdate after scripts at the default order 0.
    /// </summary>
    [DefaultExecutionOrder(2)]
    [RequireComponent(typeof(ESFMotor))]
    [RequireComponent(typeof(InputBankTest))]
    class ESFController : NetworkBehaviour, IMotor, IPhysMotor, IDisplacementReceiver, ICameraModeProvider
    {
        #region Out of Bounds

        

        /// <summary>
        /// Per-skin data, indexed by the body's skin index. The thruster arrays are rotated in
        /// RotateThrusters, surface supplies the colliders and hurtboxGroup is a prefab
        /// instantiated under the model.
        /// </summary>
        [Serializable]
        struct ESFSkinParams
        {
            public Transform[] leftThrusters;
            public Transform[] rightThrusters;

            public GameObject surface;
            public GameObject hurtboxGroup;

            public string muzzleName;
            public string deathSound;
            public string boostSound;
            public string boostSoundStop;
        }

        /// <summary>
        /// Picks which exit voice line UpdateOob posts; None posts nothing.
        /// </summary>
        private enum OverseerVoice
        {
            None = -1,
            TR = 0,
            VS = 2,
        }

        internal static TextHud textHud;

        private static readonly ConfigVar<KeyboardShortcut> keyDown = new("Input", "Move Down Key", new KeyboardShortcut(KeyCode.LeftShift), "Key to thrust downwards, opposite of jump.");
        /// <summary>
        /// Seconds a body may stay in a triggering zone before it is teleported; UpdateOob counts
        /// it down by the frame delta.
        /// </summary>
        private static readonly ConfigVar<float> baseOobTimer = new("misc", "baseOobTimer", 3.0f);
        private static readonly ConfigVar<OverseerVoice> overseerVoice = new("Out of Bounds", "Overseer Voice", OverseerVoice.VS, "Voice to play when going out of bounds");
        internal static TextHud oobText;

        /// <summary>
        /// Filled by ShouldOobTeleport without duplicates, and cleared when the body leaves the
        /// zones or is teleported.
        /// </summary>
        private readonly List<MapZone> oobZones = new();
        private float oobTimer = baseOobTimer;
        /// <summary>
        /// While positive, FixedUpdate skips UpdateOob and ShouldOobTeleport adds no zones; a
        /// teleport request sets it to two physics steps.
        /// </summary>
        private float teleportCooldown = 0;
        private bool outofBounds;

        #endregion

        #region fields

        /// <summary>
        /// These getters index skinParams by the current skin on every call, so skinParams needs an
        /// entry for each skin index the body can have.
        /// </summary>
        private Transform[] leftThrusters => skinParams[skinIndex].leftThrusters;
        private Transform[] rightThrusters => skinParams[skinIndex].rightThrusters;
        internal string muzzleName => skinParams[skinIndex].muzzleName;
        internal string boostSound => skinParams[skinIndex].boostSound;
        internal string boostSoundStop => skinParams[skinIndex].boostSoundStop;

        [SerializeField]
        private ESFSkinParams[] skinParams;

        public Transform thirdPersonPivot;
        public Transform firstPersonPivot;

        internal bool hasEffectiveAuthority;

        /// <summary>
        /// Set to 2 on contact and lowered by one in each FixedUpdate, so isColliding stays true
        /// for up to two physics steps after a collision.
        /// </summary>
        private int collisionCounter;

        private float _currentThrusterAngle;

        internal ESFMotor motor;
        private Rigidbody rigidbody;
        private InputBankTest input;
        private int skinIndex => (int)characterBody.skinIndex;

        #endregion
        #region accessors
        internal bool hasAuthority => hasEffectiveAuthority;
        internal bool allowedInput => !characterBody.healthComponent.isInFrozenState;
        internal bool isPlayerControlled => characterBody.master?.playerCharacterMasterController;
        internal bool isControlled => characterBody.master;

        /// <summary>
        /// Square root of the speed ratio damps stat gains; moveSpeed at 1.44 times base gives 1.2.
        /// </summary>
        internal float accelMult => MathF.Sqrt(characterBody.moveSpeed / characterBody.baseMoveSpeed);
        /// <summary>
        /// Grows with jump count: 1 jump gives sqrt(1.667) ≈ 1.29, and 3 jumps give sqrt(3) ≈ 1.73.
        /// </summary>
        internal float accelUpMult => Mathf.Sqrt(1 + 2f / 3f * characterBody.maxJumpCount);

        /// <summary>
        /// Adds 0.32 per effective JumpBoost item, so 2 items give 0.64.
        /// </summary>
        internal float maxYawAdd => 0.32f * characterBody.inventory.GetItemCountEffective(RoR2Content.Items.JumpBoost);

        internal float aiAccel => characterBody.acceleration;
        internal Vector3 aiLook => input.aimDirection;

        internal Vector3 aiMove => input.moveVector;
        /// <summary>
        /// The raw move axes are clamped to [-1, 1]; x feeds yaw and y feeds forward thrust.
        /// </summary>
        internal float inputYaw => Math.Clamp(input.rawMoveData.x, -1.0f, 1.0f);
        internal float inputForward => Math.Clamp(input.rawMoveData.y, -1.0f, 1.0f);
        internal bool inputUp => input.jump.down;

        internal bool inputDown => Utilities.IsKeyDown(keyDown.value);

        /// <summary>
        /// Writes only sync when the value changes. The server broadcasts with RpcSyncAngle; a
        /// client sends CmdSyncAngle, and the server stores the value and re-broadcasts it.
        /// </summary>
        internal float currentThrusterAngle
        {
            get => _currentThrusterAngle;
            set
            {
                if (value == _currentThrusterAngle) { return; }
                _currentThrusterAngle = value;
                if (NetworkServer.active)
                {
                    RpcSyncAngle(_currentThrusterAngle);
                }
                else
                {
                    CmdSyncAngle(_currentThrusterAngle);
                }

            }
        }
        #endregion
        public bool isColliding => collisionCounter > 0;
        public bool isGrounded => false;
        [field: SerializeField]
        public MotorParams motorParams { get; set; }

        internal CharacterBody characterBody;

        /// <summary>
        /// Runs after Awake has cached characterBody, which SetupSkin and the authority check both
        /// use.
        /// </summary>
        private void Start()
        {
            SetupSkin();
            UpdateAuthority();
        }

        /// <summary>
        /// Caches authority and notifies KccBodyMover. It is called at Start and on every authority
        /// change, so the cached flag follows ownership.
        /// </summary>
        private void UpdateAuthority()
        {
            hasEffectiveAuthority = Util.HasEffectiveAuthority(netIdentity);
            KccBodyMover.OnAuthorityUpdated(gameObject, hasEffectiveAuthority);
        }

        public override void OnStartAuthority()
        {
            UpdateAuthority();
        }

        public override void OnStopAuthority()
        {
            UpdateAuthority();
        }

        public Vector3 velocity => rigidbody.velocity;

        float IPhysMotor.mass => rigidbody.mass;

        Vector3 IPhysMotor.velocityAuthority 
        { 
            get => rigidbody.velocity;
            set => rigidbody.velocity = value;
        }

        public CameraModePlayerBasic playerCameraMode => CameraModeESF.playerCamera;

        public CameraModePlayerBasic spectatorCameraMode => CameraModeESF.spectatorCamera;

        void IPhysMotor.ApplyForceImpulse(in PhysForceInfo physForceInfo)
            => ApplyForceImpulse(in physForceInfo);

        /// <summary>
        /// A server without authority over the body sends the impulse to clients, and the
        /// non-server instances apply it. Otherwise the impulse is added here directly.
        /// </summary>
        public void ApplyForceImpulse(in PhysForceInfo physForceInfo)
        {
            if (NetworkServer.active && !characterBody.hasEffectiveAuthority)
            {
                RpcApplyForceImpulse(physForceInfo);
            }
            else
            {
                rigidbody.AddForce(physForceInfo.force, ForceMode.Impulse);
            }
        }
        /// <summary>
        /// Turns displacement into a velocity change scaled by 1.4; a displacement of (0, 1, 0)
        /// adds 1.4 units per second upward.
        /// </summary>
        void IDisplacementReceiver.AddDisplacement(Vector3 displacement) => 
            rigidbody.AddForce(1.4f * displacement, ForceMode.VelocityChange);

        /// <summary>
        /// Jump pads never launch this body.
        /// </summary>
        public bool ShouldJumpPadActivate(JumpVolume jumpPad) => false;

        private void Awake()
        {
            motor = GetComponent<ESFMotor>();
            rigidbody = GetComponent<Rigidbody>();
            input = GetComponent<InputBankTest>();
            characterBody = GetComponent<CharacterBody>();
        }

        private void OnEnable()
        {
            InstanceTracker.Add(this);
            characterBody.radius = 2.0f;
        }

        private void OnDisable()
        {
            InstanceTracker.Remove(this);
        }

        /// <summary>
        /// Thrusters stop turning while the body is frozen. The speed readout multiplies velocity
        /// by 3.6 and shows it right-aligned in width 3 with no decimals, so 10 becomes " 36".
        /// </summary>
        private void Update()
        {
            if (!characterBody.healthComponent.isInFrozenState)
            {
                RotateThrusters();
            }
            if (textHud.enabled)
            {
                if (TextHud.hud?.targetBodyObject == gameObject)
                {
                    textHud.UpdateText($"v: {velocity.magnitude * 3.6f,3:0}\n");
                }
            }
        }

        /// <summary>
        /// The collision counter decays on every instance, but out-of-bounds logic only runs on the
        /// one with authority.
        /// </summary>
        private void FixedUpdate()
        {
            if (collisionCounter > 0) collisionCounter--;
            if (!hasEffectiveAuthority) { return; }
            if (teleportCooldown <= 0)
            {
                UpdateOob();
            }
            else
            {
                teleportCooldown -= Time.fixedDeltaTime;
            }
        }

        private void OnCollisionEnter(Collision collision)
        {
            collisionCounter = 2;
        }

        /// <summary>
        /// The first collected, active zone that currently triggers counts as the active one. On
        /// the first step inside, the code sets the flag, resets the timer, plays the voice only
        /// for the first local user's body and returns without counting down. Later steps count
        /// down and teleport at zero. After a teleport, or once no zone triggers, the code falls
        /// through to the reset below. At a 0.02 s step, a 3 s timer teleports 150 steps after
        /// entry.
        /// </summary>
        private void UpdateOob()
        {
            MapZone activeOobZone = null;
            foreach (var zone in oobZones)
            {
                if (zone && zone.gameObject.activeSelf && IsTriggeringZone(zone))
                {
                    activeOobZone = zone;
                    break;
                }
            }

            if (activeOobZone)
            {
                if (!outofBounds)
                {
                    outofBounds = true;
                    oobTimer = baseOobTimer;

                    if (LocalUserManager.GetFirstLocalUser()?.cachedBodyObject == gameObject)
                    {
                        switch ((OverseerVoice)overseerVoice)
                        {
                            case OverseerVoice.None: break;
                            case OverseerVoice.TR:
                                AkSoundEngine.PostEvent("lanrania_esf_overseer_exiting_tr", gameObject);
                                break;
                            case OverseerVoice.VS:
                                AkSoundEngine.PostEvent("lanrania_esf_overseer_exiting_vs", gameObject);
                                break;
                        }
                    }
                    return;
                }
                // Clamped at 0 so the timer never goes negative and the zero tests here and in
                // ShouldOobTeleport match exactly.
                oobTimer = Mathf.Max(0, oobTimer - Time.deltaTime);
                if (oobText.enabled && TextHud.hud && TextHud.hud.targetBodyObject == gameObject)
                {
                    oobText.UpdateText($"<color=red>{oobTimer:0.0}</color>");
                }
                if (oobTimer > 0) { return; }

                activeOobZone.TeleportBody(characterBody);
            }

            if (outofBounds)
            {
                outofBounds = false;
                oobTimer = baseOobTimer;
                oobText.ClearText();
                oobZones.Clear();
            }
        }

        /// <summary>
        /// A KickOutPlayers zone or an expired timer returns true at once. It clears the zones and
        /// sets a two-step cooldown that pauses UpdateOob. Otherwise the zone is registered once,
        /// unless a cooldown is running, and false leaves the decision to the timer.
        /// </summary>
        internal bool ShouldOobTeleport(MapZone zone)
        {
            if (zone.zoneType == MapZone.ZoneType.KickOutPlayers || oobTimer == 0f)
            {
                oobZones.Clear();
                teleportCooldown = 2f * Time.fixedDeltaTime;
                return true;
            }

            if (teleportCooldown <= 0 && !oobZones.Contains(zone))
            {
                oobZones.Add(zone);
            }
            return false;
        }

        /// <summary>
        /// TriggerExit zones trigger while the body is outside them; every other trigger type
        /// triggers while it is inside.
        /// </summary>
        private bool IsTriggeringZone(MapZone zone)
        {
            var isInside = zone.IsPointInsideMapZone(transform.position);
            switch (zone.triggerType)
            {
                case MapZone.TriggerType.TriggerExit:
                    return !isInside;
                default:
                    return isInside;
            }
        }

        /// <summary>
        /// Keeps only the main hurtbox, then appends the skin's hurtboxes bound to this body's
        /// health. It rebuilds the model's hurtbox infos and replaces every collider on this object
        /// with convex copies of the skin surface's mesh colliders. OnModelChanged comes last so
        /// the body sees the finished model.
        /// </summary>
        private void SetupSkin()
        {
            ref var skinParam = ref skinParams[skinIndex];
            var modelTransform = characterBody.modelLocator.modelTransform;

            characterBody.sfxLocator.deathSound = skinParam.deathSound;

            var hurtboxGroup = characterBody.hurtBoxGroup;
            foreach (var hurtbox in hurtboxGroup.hurtBoxes)
            {
                if (hurtbox != hurtboxGroup.mainHurtBox)
                {
                    Destroy(hurtbox.gameObject);
                }
            }

            var skinHurtboxGroup = Instantiate(skinParam.hurtboxGroup, modelTransform, false)
                .GetComponent<HurtBoxGroup>();

            var healthComponent = characterBody.healthComponent;
            // The array grows to one slot plus the skin's count, so 3 skin hurtboxes give length
            // 4, and slots 1 to 3 are overwritten below.
            Array.Resize(ref hurtboxGroup.hurtBoxes, 1 + skinHurtboxGroup.hurtBoxes.Length);
            for (int i = 0; i < skinHurtboxGroup.hurtBoxes.Length; i++)
            {
                var hurtBox = skinHurtboxGroup.hurtBoxes[i];
                hurtBox.healthComponent = healthComponent;
                hurtboxGroup.hurtBoxes[1 + i] = hurtBox;
            }
            hurtboxGroup.bullseyeCount = 1;
            // If the group is currently deactivated, the new hurtboxes are deactivated too so they
            // match.
            if (hurtboxGroup.hurtBoxesDeactivatorCounter > 0)
            {
                hurtboxGroup.SetHurtboxesActive(false);
            }

            var characterModel = modelTransform.GetComponent<CharacterModel>();
            var hurtBoxes = hurtboxGroup.hurtBoxes;
            if (hurtBoxes.Length > 0)
            {
                characterModel.hurtBoxInfos = new CharacterModel.HurtBoxInfo[hurtBoxes.Length];
                for (int i = 0; i < hurtBoxes.Length; i++)
                {
                    characterModel.hurtBoxInfos[i] = new CharacterModel.HurtBoxInfo(hurtBoxes[i]);
                }
            }
            // A pooled list is borrowed here and handed back at the end of the method.
            var components = GetComponentsCache<Collider>.RequestBuffer();

            GetComponents<Collider>(components);

            foreach (var item in components)
            {
                Destroy(item);
            }

            components.Clear();

            skinParam.surface.GetComponents<Collider>(components);
            foreach (var collider in components)
            {
                if (collider is MeshCollider meshCollider)
                {
                    var newMeshCollider = gameObject.AddComponent<MeshCollider>();
                    // Unity needs mesh colliders on a non-kinematic Rigidbody to be convex.
                    newMeshCollider.convex = true;
                    newMeshCollider.material = collider.material;
                    newMeshCollider.sharedMesh = meshCollider.sharedMesh;
                }
                else
                {
                    log.error("unimplemented collider type: " + collider);
                }
            }

            GetComponentsCache<Collider>.ReturnBuffer(components);

            characterBody.OnModelChanged(modelTransform);
        }

        /// <summary>
        /// Both sides pitch about local X, and the right side is offset by 180 degrees to mirror
        /// the left; an angle of 30 gives -30 for the left and -210 for the right.
        /// </summary>
        private void RotateThrusters()
        {
            var leftRotation = Quaternion.Euler(new Vector3(-currentThrusterAngle, 0, 0));
            var rightRotation = Quaternion.Euler(new Vector3(-180 - currentThrusterAngle, 0, 0));
            foreach (var transform in leftThrusters)
            {
                transform.localRotation = leftRotation;
            }

            foreach (var transform in rightThrusters)
            {
                transform.localRotation = rightRotation;
            }
        }

        /// <summary>
        /// Runs on the server: it stores the owner's angle, then forwards it to all clients.
        /// </summary>
        [Command]
        private void CmdSyncAngle(float angle)
        {
            _currentThrusterAngle = angle;
            RpcSyncAngle(angle);
        }

        /// <summary>
        /// Skipped on the instance with authority, which already holds its own value.
        /// </summary>
        [ClientRpc]
        private void RpcSyncAngle(float angle)
        {
            // client has authority on their own rendering
            if (!Util.HasEffectiveAuthority(netIdentity))
            {
                _currentThrusterAngle = angle;
            }
        }

        /// <summary>
        /// Only non-server instances apply the impulse. A host calling ApplyForceImpulse would take
        /// the server branch again and resend this RPC.
        /// </summary>
        [ClientRpc]
        private void RpcApplyForceImpulse(PhysForceInfo physForceInfo)
        {
            if (!NetworkServer.active)
            {
                ApplyForceImpulse(in physForceInfo);
            }
        }
    }

}
