using System;
using ESF.Components;
using JetBrains.Annotations;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ESF
{
    /// <summary>
    /// Adds the ability of a fuel system to be used while this skill is assigned. The fuel can be refilled with an ammopack.
    /// </summary>
    [CreateAssetMenu(menuName = "Lanrania/ESF/FuelSkillDef")]
    internal class FuelSkillDef : SkillDef
    {
        [Header("Fuel")]
        public float activationCost;
        public float thresholdMult;
        public FuelProviderType fuelType;

        /// <summary>
        /// Main and ForBonusOnly are combinations of the single-bit flags below.
        /// </summary>
        [Flags] public enum FuelProviderType
        {
            None = 0b_0000_0000,
            Main = Base | CapacityAllStock,
            ForBonusOnly = CapacityBonusOnly | IgnoreFuelUsage,
            Base = 1 << 0,
            CapacityAllStock = 1 << 1,
            CapacityBonusOnly = 1 << 2,
            IgnoreFuelUsage = 1 << 3
        }

        public class InstanceData : BaseSkillInstanceData
        {
            public ESFFuel esfFuel;
        }

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            // Needs an ESFFuel on the same object as the slot. Without it, IsReady and OnExecute
            // throw unless IgnoreFuelUsage is set.
            return new InstanceData
            {
                esfFuel = skillSlot.GetComponent<ESFFuel>()
            };
        }

        /// <summary>
        /// Example: cost 10 and threshold 1.5 need 15 fuel to start, but only 10 are spent.
        /// </summary>
        public override bool IsReady(GenericSkill skillSlot) => base.IsReady(skillSlot) && ((fuelType & FuelProviderType.IgnoreFuelUsage) > 0 || ((InstanceData)skillSlot.skillInstanceData).esfFuel.fuelCurrent >= thresholdMult * activationCost);

        public override void OnExecute([NotNull] GenericSkill skillSlot)
        {
            base.OnExecute(skillSlot);
            if ((fuelType & FuelProviderType.IgnoreFuelUsage) == 0)
                ((InstanceData)skillSlot.skillInstanceData).esfFuel.TryConsumeFuel(activationCost);
        }
    }
}
