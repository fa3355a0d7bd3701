/*
 * Tests how ESF bodies handle out-of-bounds map zones and ammo packs. Outside spawns a body at z
 * 500 with gravity off, optionally as the local user's body. Zone builds a 100-unit box at the
 * origin that teleports to (0, 10, 0). Tests call MapZone.OnTrigger directly, advance time with
 * Host.Frame, and read private countdown state by reflection.
 */
using System.Linq;
using ESF;
using Lanrania;
using ESF.Components;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using Xunit;

public class HookTests
{
    public HookTests() => Mod.Start();

    static MapZone Zone(MapZone.TriggerType trigger, MapZone.ZoneType type = MapZone.ZoneType.OutOfBounds)
    {
        var go = new GameObject("Zone");
        // The box spans -50 to 50 on each axis, so a body at z 500 is outside it.
        go.AddComponent<Collider>().size = new Vector3(100, 100, 100);
        var zone = go.AddComponent<MapZone>();
        zone.triggerType = trigger;
        zone.zoneType = type;
        // Each test checks teleports against this (0, 10, 0) target.
        zone.teleportPosition = new Vector3(0, 10, 0);
        return zone;
    }

    static (ESFController, Collider) Outside(bool local = true)
    {
        var esf = Mod.Body();
        Host.Frame();
        esf.GetComponent<Rigidbody>().useGravity = false;
        esf.transform.position = new Vector3(0, 0, 500);
        // Passing local false leaves no local body. The countdown then plays no sound, which
        // CountdownRules checks.
        LocalUserManager.firstLocalUser.cachedBodyObject = local ? esf.gameObject : null;
        return (esf, esf.GetComponent<Collider>());
    }

    [Fact]
    public void OutOfBoundsCountsDownThenTeleports()
    {
        var (esf, collider) = Outside();
        Mod.Hud(esf.gameObject);
        AkSoundEngine.posted.Clear();
        Zone(MapZone.TriggerType.TriggerExit).OnTrigger(false, collider);
        // An exit does not move the body at once. A countdown starts instead.
        Assert.Equal(500, esf.transform.position.z);
        Host.Frame(2);
        Assert.Equal("lanrania_esf_overseer_exiting_vs", AkSoundEngine.posted.Single().name);
        // The text drops from 3.0 to 1.0 over 100 frames, which means 0.02 seconds per frame. The
        // next 50 frames use up the last second, and then the teleport happens.
        Assert.Equal("<color=red>3.0</color>", Mod.Text(ESFController.oobText));
        Host.Frame(100);
        Assert.Equal("<color=red>1.0</color>", Mod.Text(ESFController.oobText));
        Host.Frame(50);
        Assert.True(Vector3.Distance(new Vector3(0, 10, 0), esf.transform.position) < 0.01f);
        Host.Frame();
        // One frame after the teleport the readout is empty.
        Assert.Equal("", Mod.Text(ESFController.oobText));
    }

    [Fact]
    public void CountdownRules()
    {
        var (esf, collider) = Outside(local: false);
        AkSoundEngine.posted.Clear();
        var kick = Zone(MapZone.TriggerType.TriggerEnter, MapZone.ZoneType.KickOutPlayers);
        kick.transform.position = new Vector3(0, 0, 500);
        // Entering a kick-out zone teleports the body immediately, with no countdown.
        kick.OnTrigger(true, collider);
        Assert.Equal(10, esf.transform.position.y);

        esf.transform.position = new Vector3(0, 0, 500);
        var exit = Zone(MapZone.TriggerType.TriggerExit);
        var zones = Mod.Field<System.Collections.Generic.List<MapZone>>(esf, "oobZones");
        // This exit report arrives in the same frame as the kick-out teleport and is not recorded.
        // The same report two frames later is recorded.
        exit.OnTrigger(false, collider);
        Assert.Empty(zones);
        Host.Frame(2);
        exit.OnTrigger(false, collider);
        Host.Frame(2);
        Assert.Single(zones);
        // 2.98 is 3 less one 0.02 frame.
        Assert.Equal(2.98f, Mod.Field<float>(esf, "oobTimer"), 3);
        Assert.Empty(AkSoundEngine.posted);
        // A freshly spawned body has an empty list, so each body keeps its own zone list.
        Assert.Empty(Mod.Field<System.Collections.Generic.List<MapZone>>(Mod.Body(), "oobZones"));

        bool Triggers(MapZone zone) => (bool)typeof(ESFController).GetMethod("IsTriggeringZone", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(esf, new object[] { zone });
        Assert.True(Triggers(exit));
        Assert.False(Triggers(Zone(MapZone.TriggerType.TriggerEnter)));

        // A plain CharacterBody is moved only when layer 0 collides with itself. With that
        // collision ignored, it stays at y 0.
        var other = new GameObject("Other");
        other.AddComponent<CharacterBody>();
        var otherCollider = other.AddComponent<Collider>();
        other.transform.position = new Vector3(0, 0, 500);
        Physics.IgnoreLayerCollision(0, 0);
        exit.OnTrigger(false, otherCollider);
        Assert.Equal(0, other.transform.position.y);
        Physics.IgnoreLayerCollision(0, 0, false);
        exit.OnTrigger(false, otherCollider);
        Assert.Equal(10, other.transform.position.y);
    }

    [Fact]
    public void AmmoPackRefillsFuel()
    {
        var plain = new SkillDef { baseMaxStock = 2 };
        var esf = Mod.Body(true, Mod.FuelSkill(FuelSkillDef.FuelProviderType.Main, recharge: 4f, stock: 1), plain);
        Host.Frame();
        var fuel = esf.GetComponent<ESFFuel>();
        var slots = esf.GetComponent<SkillLocator>().allSkills;
        // Empties the plain slot's two stock and then drains the fuel. The ammo pack gives fuel
        // back up to 4 and one stock back to each slot.
        slots[1].DeductStock(2);
        Assert.True(fuel.TryConsumeFuel(4f));
        esf.GetComponent<SkillLocator>().ApplyAmmoPack();
        Assert.Equal(4f, fuel.fuelCurrent);
        Assert.Equal(1, slots[0].stock);
        Assert.Equal(1, slots[1].stock);
    }
}
