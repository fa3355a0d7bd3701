/*
 * Keeps a fuel pool sized from the body's FuelSkillDef skills, recharges it on the authoritative
 * instance, syncs it over the network and draws it as a HUD bar. Each FixedUpdate recomputes the
 * recharge time, bonus capacity and maximum from the skills. It then refills fuel unless some was
 * consumed within about two physics steps, sends changed values through a Command or ClientRpc,
 * and updates the bar's fill, color and width. TryConsumeFuel and RefillFuel are the internal ways
 * to change the fuel. The overlay is registered on enable, and its image is looked up once the HUD
 * instance exists.
 */
using BepInEx.Configuration;
using RoR2;
using RoR2.HudOverlay;
using System;
using Unity.Jobs;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;
using FuelType = ESF.FuelSkillDef.FuelProviderType;

namespace ESF.Components
{
    [RequireComponent(typeof(SkillLocator))]
    class ESFFuel : NetworkBehaviour
    {
        [SerializeField]
        private float barWidth;
        [SerializeField]
        private float barHeight;
        [SerializeField]
        private Color barActiveColor;
        [SerializeField]
        private Color barInactiveColor;
        [SerializeField]
        private GameObject overlayPrefab;

        private GameObject overlayInstance;
        private OverlayController overlayController;
        private RectTransform overlayRectTransform;
        private Image frontImage;

        private SkillLocator skillLocator;
        private GenericSkill assignedSkillSlot;

        /// <summary>
        /// The setter marks the value dirty only on a real change, so unchanged writes cause no
        /// network traffic.
        /// </summary>
        public float fuelCurrent { get => _fuelCurrent; 
            private set 
            {
                if (value != _fuelCurrent)
                {
                    _fuelCurrent = value;
                    fuelDirty = true;
                }
            }
        }

        public float baseRechargeTime { get; private set; }

        private float fuelMax;
        private float _fuelCurrent;
        private float bonusCapacity;
        private bool fuelDirty;

        /// <summary>
        /// Sums the recharge intervals of Base skills, and the last Base skill becomes the assigned
        /// slot. AllStock adds the full stock to capacity, while BonusOnly adds 0.6 per stock
        /// beyond the first. Example: one Base and BonusOnly skill with recharge 4 and maxStock 3
        /// gives capacity 2.2, bonus 1.2 and fuelMax 0.5 × 2.2 × 4 = 4.4. With no Base skill,
        /// fuelMax is 0.
        /// </summary>
        private void UpdateMaxFuel()
        {
            var newRecharge = 0.0f;

            var newBonusCapacity = 1.0f;
            GenericSkill newAssignedSkill = null;


            foreach (var skill in skillLocator.allSkills)
            {
                if (skill.skillDef is not FuelSkillDef fuelSkillDef)
                {
                    continue;
                }

                if ((fuelSkillDef.fuelType & FuelType.Base) > 0)
                {
                    newRecharge += fuelSkillDef.GetRechargeInterval(skill);
                    newAssignedSkill = skill;
                }

                if ((fuelSkillDef.fuelType & FuelType.CapacityAllStock) > 0)
                {
                    newBonusCapacity += skill.maxStock;
                }
                else if ((fuelSkillDef.fuelType & FuelType.CapacityBonusOnly) > 0)
                {
                    newBonusCapacity += 0.6f * (skill.maxStock - 1);
                }
            }

            if (newAssignedSkill == null)
            {
                newRecharge = 0f;
                newBonusCapacity = 1f;
            }

            assignedSkillSlot = newAssignedSkill;
            baseRechargeTime = newRecharge;
            bonusCapacity = newBonusCapacity - 1f;
            fuelMax = 0.5f * newBonusCapacity * newRecharge;
        }

        void Awake()
        {
            skillLocator = GetComponent<SkillLocator>();
        }

        private void Start()
        {
            UpdateMaxFuel();
            // The pool starts full.
            fuelCurrent = fuelMax;
        }

        private float consumedRecently;
        private float syncCooldown;
        private void FixedUpdate()
        {
            UpdateMaxFuel();

            if (Util.HasEffectiveAuthority(netIdentity))
            {
                if (assignedSkillSlot)
                {
                    // Short-circuiting means TickDownConsumeTimer only runs while a recent
                    // consumption is still pending. A zero cooldown scale refills fuel even right
                    // after consumption.
                    if (consumedRecently <= 0 || TickDownConsumeTimer() || assignedSkillSlot.cooldownScale == 0)
                    {
                        var cooldownScale = assignedSkillSlot.cooldownScale;
                        // The rate formula below treats a zero scale as 0.1.
                        if (cooldownScale == 0)
                        {
                            cooldownScale = 0.1f;
                        }
                        if (fuelCurrent < fuelMax)
                        {
                            // Rate per second is recharge / max(0.5, recharge × scale - 0.7 × flat
                            // reduction). With recharge 4, scale 1 and no flat reduction, the rate
                            // is 1, so 4.4 fuel fills in 4.4 s. The 0.5 floor caps the rate at
                            // twice the recharge time.
                            fuelCurrent = Mathf.Min(fuelCurrent + Time.deltaTime * baseRechargeTime /
                                Mathf.Max(0.5f, baseRechargeTime * cooldownScale
                                        - 0.7f * assignedSkillSlot.flatCooldownReduction)
                                , fuelMax);
                        }
                    }
                }

                // The server pushes the value through an RPC, and an authoritative client goes
                // through the Command.
                if (fuelDirty && syncCooldown == 0)
                {
                    if (NetworkServer.active)
                    {
                        RpcSyncFuel(fuelCurrent);
                    }
                    else
                    {
                        CmdSyncFuel(fuelCurrent);
                    }
                    fuelDirty = false;
                }
                else if (syncCooldown != 0)
                {
                    syncCooldown = Mathf.Max(syncCooldown - Time.deltaTime, 0);
                }
            }

            if (overlayInstance)
            {
                // With no capacity (fuelMax 0) the bar shows empty instead of dividing by zero.
                frontImage.fillAmount = fuelMax > 0 ? fuelCurrent / fuelMax : 0f;
                // The bar is in the active color while the assigned skill is ready, and in the
                // inactive color otherwise or when no skill is assigned.
                frontImage.color = assignedSkillSlot?.IsReady() ?? false ? barActiveColor : barInactiveColor;

                // Width is only recomputed when the bonus changes; a bonus of 1.2 gives ln(1.2 ×
                // 1.718 + 1) ≈ 1.12 base widths.
                if (barBonusCapacity != bonusCapacity)
                {
                    barBonusCapacity = bonusCapacity;

                    // Log scaling floored at the base width: bonus 0 gives the base width, bonus 1
                    // gives log(e) = 1 base width, and more bonus grows slowly.
                    overlayRectTransform.sizeDelta = 
                        new(MathF.Max(1f, MathF.Log(barBonusCapacity * ((float)Math.E - 1.0f) + 1.0f)) * barWidth, barHeight);
                }
            }
        }

        /// <summary>
        /// All or nothing: too little fuel leaves it untouched. Success pauses the recharge for
        /// about two physics steps.
        /// </summary>
        internal bool TryConsumeFuel(float amount)
        {
            if (fuelCurrent < amount)
            {
                return false;
            }
            fuelCurrent -= amount;
            consumedRecently = 2f * Time.fixedDeltaTime;
            return true;
        }

        /// <summary>
        /// Returns true once the pause has run out, counting down by the frame delta.
        /// </summary>
        private bool TickDownConsumeTimer()
        {
            if (consumedRecently <= 0) { return true; }
            consumedRecently -= Time.deltaTime;
            return consumedRecently <= 0;
        }
        /// <summary>
        /// Adds recharge × (1 + maxStock) / 2, capped at the maximum; recharge 4 with maxStock 3
        /// adds 8, which caps at 4.4.
        /// </summary>
        internal void RefillFuel()
        {
            if (assignedSkillSlot)
            {
                fuelCurrent = Mathf.Min(fuelCurrent + baseRechargeTime * (1 + assignedSkillSlot.maxStock) / 2, fuelMax);
            }
        }

        /// <summary>
        /// Sets the backing field directly, so the server does not mark the value dirty, and then
        /// relays it to clients.
        /// </summary>
        [Command]
        private void CmdSyncFuel(float fuel)
        {
            _fuelCurrent = fuel;
            RpcSyncFuel(fuel);
        }

        /// <summary>
        /// The authoritative instance keeps its own value.
        /// </summary>
        [ClientRpc]
        private void RpcSyncFuel(float fuel)
        {
            // client copies the rpc from the server
            if (!Util.HasEffectiveAuthority(gameObject))
            {
                _fuelCurrent = fuel;
            }
        }

        /// <summary>
        /// Registers a HUD overlay under the "CrosshairExtras" entry on each enable, and the
        /// callback stores the spawned instance's parts. OnDisable unsubscribes and removes it.
        /// </summary>
        private void OnEnable()
        {
            var overlayCreationParams = new OverlayCreationParams()
            {
                prefab = overlayPrefab,
                childLocatorEntry = "CrosshairExtras"
            };
            overlayController = HudOverlayManager.AddOverlay(gameObject, overlayCreationParams);
            overlayController.onInstanceAdded += OnOverlayInstanceAdded;
        }

        private void OnDisable()
        {
            if (overlayController != null)
            {
                overlayController.onInstanceAdded -= OnOverlayInstanceAdded;
                HudOverlayManager.RemoveOverlay(overlayController);
            }
        }

        /// <summary>
        /// Starts at 1, so the first width update happens once the real bonus differs from 1.
        /// </summary>
        private float barBonusCapacity = 1f;

        /// <summary>
        /// The prefab needs a RectTransform and a ChildLocator with a "Front" child that carries an
        /// Image.
        /// </summary>
        private void OnOverlayInstanceAdded(OverlayController controller, GameObject instance)
        {
            overlayInstance = instance;
            overlayRectTransform = instance.GetComponent<RectTransform>();
            ChildLocator childLocator = instance.GetComponent<ChildLocator>();
            frontImage = childLocator.FindChild("Front").GetComponent<Image>();
        }
    }
}
