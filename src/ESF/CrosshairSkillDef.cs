/*
 * Skill definition that, while assigned to a slot, requests a crosshair override at skill priority
 * for the slot's body. The request is stored in per-slot instance data so that unassigning can
 * dispose of it and end the override.
 */
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using UnityEngine;

namespace ESF
{
    /// <summary>
    /// Adds the ability of a crosshair to change while this skill is assigned.
    /// </summary>
    [CreateAssetMenu(menuName = "Lanrania/ESF/CrosshairSkillDef")]
    internal class CrosshairSkillDef : SkillDef
    {
        [SerializeField] private GameObject crosshair_prefab;

        public override BaseSkillInstanceData OnAssigned(GenericSkill skillSlot)
        {
            // Each assignment creates its own request, held in that slot's instance data.
            return new InstanceData
            {
                crosshair_override_request = CrosshairUtils.RequestOverrideForBody(skillSlot.characterBody, crosshair_prefab, CrosshairUtils.OverridePriority.Skill)
            };
        }

        public override void OnUnassigned(GenericSkill skillSlot)
        {
            // The type check and null-conditional let unassignment pass quietly when no request
            // was stored.
            if (skillSlot.skillInstanceData is InstanceData data)
                data.crosshair_override_request?.Dispose();
        }

        private class InstanceData : BaseSkillInstanceData
        {
            internal CrosshairUtils.OverrideRequest crosshair_override_request;
        }
    }
}
