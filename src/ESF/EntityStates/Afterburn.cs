/*
 * Skill state that keeps the body's motor in boost mode and plays the boost sound while it runs,
 * and on the server adds a primary damage stack when the inventory holds the matching item. The
 * authority drains fuel every fixed tick. It returns to the main state when the key is released,
 * skills are disabled, or the fuel runs short, and exiting always clears boosting and stops the
 * sound.
 */
using RoR2;
using ESF.Components;
using EntityStates;
using UnityEngine.Networking;
using UnityEngine;

namespace ESF.EntityStates
{
    internal class Afterburn : BaseSkillState
    {
        public static string soundLoopBegin;
        public static string soundLoopStop;

        [SerializeField]
        public float burnDuration;

        private ESFController esf;

        public override void OnEnter()
        {
            base.OnEnter();
            this.esf = gameObject.GetComponent<ESFController>();

            esf.motor.boosting = true;
            if (NetworkServer.active && base.characterBody.inventory.GetItemCountEffective(DLC2Content.Items.IncreasePrimaryDamage) > 0)
                base.characterBody.AddIncreasePrimaryDamageStack();

            AkSoundEngine.PostEvent(esf.boostSound, gameObject);
        }

        public override void OnExit()
        {
            esf.motor.boosting = false;
            AkSoundEngine.PostEvent(esf.boostSoundStop, gameObject);

            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Assumes the activating slot's skill is a FuelSkillDef, whose instance data holds the
            // fuel component.
            ESFFuel fuel = ((FuelSkillDef.InstanceData)activatorSkillSlot.skillInstanceData).esfFuel;
            // Cost per tick is baseRechargeTime / burnDuration * deltaTime, so a full burnDuration
            // drains baseRechargeTime worth of fuel: with 6 and 3, that is 2 per second.
            if (!IsKeyDownAuthority() || characterBody.HasBuff(DLC2Content.Buffs.DisableAllSkills.buffIndex) || !fuel.TryConsumeFuel(fuel.baseRechargeTime / burnDuration * Time.deltaTime))
            {
                outer.SetNextStateToMain();
                return;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

}
