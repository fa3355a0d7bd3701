/*
 * Patches two game methods for the ESF body: the map zone's out-of-bounds teleport and ammo-pack
 * refills on fuel skills.
 */
using System;
using ESF.Components;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Mono.Cecil.Cil;
using Lanrania;

namespace ESF
{
    internal static class Hooks
    {
        [Hook(typeof(MapZone), nameof(MapZone.TeleportBody))]
        static void DelayTeleportion_IL_MapZone_TeleportBody(ILContext il)
        {
            ILCursor c = new(il);
            // Right after the layer-collision check, its bool is on the stack. The delegate takes
            // it together with the zone and the body, and for the ESF body it reports the
            // collision as ignored whenever ShouldOobTeleport says no.
            if (c.TryGotoNext(MoveType.After,
                a => a.MatchCallOrCallvirt<Physics>(nameof(Physics.GetIgnoreLayerCollision))))
            {
                c.Emit(OpCodes.Ldarg_0);
                c.Emit(OpCodes.Ldarg_1);
                c.EmitDelegate<Func<bool, MapZone, CharacterBody, bool>>((ignore, mapZone, body) => !ignore && body.bodyIndex == Plugin.bodyIndex && body.TryGetComponent<ESFController>(out var esf) ? !esf.ShouldOobTeleport(mapZone) : ignore);
            }
            else Lanrania.log.LogErrorCaller(c, nameof(Physics.GetIgnoreLayerCollision));
        }

        [Hook(typeof(GenericSkill), "CanApplyAmmoPack")]
        static bool Bandolier_On_GenericSkill_CanApplyAmmoPack(Func<GenericSkill, bool> orig, GenericSkill self)
        {
            // Fuel skills take the ammo pack as a fuel refill and return false, so the original
            // stock refill doesn't run for them.
            if (self.skillInstanceData is FuelSkillDef.InstanceData fuelData)
            {
                fuelData.esfFuel.RefillFuel();
                return false;
            }
            return orig(self);
        }
    }
}
