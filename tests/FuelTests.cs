/*
 * Fuel tests build a body whose skills come from Mod.FuelSkill and check capacity, spending,
 * regeneration, the HUD bar, the Afterburn state and crosshair overrides. The static constructor
 * sets Afterburn's burnDuration to 2 once, before any case runs.
 */
using System;
using System.Linq;
using ESF;
using ESF.Components;
using ESF.EntityStates;
using EntityStates;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static ESF.FuelSkillDef.FuelProviderType;

public class FuelTests
{
    static FuelTests() => Mod.Configure(typeof(Afterburn), ("burnDuration", 2f));
    public FuelTests() => Mod.Start();

    /// <summary>
    /// Runs one frame after making the body so the fuel is set up before any check.
    /// </summary>
    static (ESFFuel fuel, GenericSkill[] slots) Fuel(params RoR2.Skills.SkillDef[] skills)
    {
        var esf = Mod.Body(true, skills);
        Host.Frame();
        return (esf.GetComponent<ESFFuel>(), esf.GetComponent<SkillLocator>().allSkills);
    }

    [Fact]
    public void FuelFillsSpendsRegensAndShowsOnHud()
    {
        var (fuel, slots) = Fuel(Mod.FuelSkill(Main, recharge: 4f, stock: 2, cost: 1f, state: typeof(Idle)));
        Assert.Equal(6f, fuel.fuelCurrent);
        Mod.Hud(fuel.gameObject);
        Host.Frame(2);
        var bar = UnityEngine.Object.FindObjectsOfType<Image>()[0];
        Assert.Equal(1f, bar.fillAmount);
        Assert.Equal(new Color(0, 1, 0), bar.color);
        // Bar width follows ln(1 + k(e − 1)) × 100: here k = 2 gives about 149, and k = 1 gives
        // exactly 100, as in FuelRules.
        Assert.Equal(MathF.Log(2f * (MathF.E - 1f) + 1f) * 100f, bar.transform.parent.GetComponent<RectTransform>().sizeDelta.x, 3);

        Assert.True(slots[0].ExecuteIfReady());
        Assert.Equal(5f, fuel.fuelCurrent);
        Host.Frame();
        // No fuel comes back on the first frame after use; the second frame adds 0.02.
        Assert.Equal(5f, fuel.fuelCurrent);
        Host.Frame();
        Assert.Equal(5.02f, fuel.fuelCurrent, 4);
        Assert.Equal(5.02f / 6f, bar.fillAmount, 4);
        fuel.enabled = false;
        // Once the component is disabled, the bar is expected to be gone, so the object test gives
        // false.
        Assert.False(bar);
    }

    [Fact]
    public void FuelRules()
    {
        var (fuel, _) = Fuel(Mod.FuelSkill(Base, recharge: 4f), Mod.FuelSkill(Base, recharge: 2f), Mod.FuelSkill(CapacityAllStock, stock: 2), Mod.FuelSkill(CapacityBonusOnly, stock: 3));
        // Here capacity is 0.5 × (1 + 2 + 0.6 × 2) × 6 = 12.6; a failed draw of 100 leaves it
        // untouched.
        Assert.Equal(0.5f * (1f + 2f + 0.6f * 2f) * 6f, fuel.fuelCurrent, 4);
        Assert.False(fuel.TryConsumeFuel(100f));
        Assert.Equal(12.6f, fuel.fuelCurrent, 4);

        (fuel, _) = Fuel(Mod.FuelSkill(CapacityAllStock, stock: 2));
        Mod.Hud(fuel.gameObject);
        Host.Frame(2);
        // A capacity skill on its own gives no fuel, an empty bar and the base width of 100.
        Assert.Equal(0f, fuel.fuelCurrent);
        Assert.Equal(0f, UnityEngine.Object.FindObjectsOfType<Image>()[0].fillAmount);
        Assert.Equal(100f, UnityEngine.Object.FindObjectsOfType<Image>()[0].transform.parent.GetComponent<RectTransform>().sizeDelta.x);

        var skill = Mod.FuelSkill(Main, recharge: 4f, cost: 2f, threshold: 1.5f);
        GenericSkill[] slots;
        (fuel, slots) = Fuel(skill);
        Assert.True(fuel.TryConsumeFuel(1.1f));
        Assert.False(slots[0].IsReady());
        slots[0].cooldownScale = 0f;
        Host.Frame();
        // Fuel is 2.9 after spending 1.1, then 3.06 after a frame; these lie either side of cost 2
        // × threshold 1.5 = 3, matching the slot's change from not ready to ready.
        Assert.Equal(2.9f + 0.02f * 4f / 0.5f, fuel.fuelCurrent, 4);
        Assert.True(slots[0].IsReady());
        // With IgnoreFuelUsage set, the skill stays ready even after all its fuel is drawn.
        skill.fuelType |= IgnoreFuelUsage;
        Assert.True(fuel.TryConsumeFuel(fuel.fuelCurrent));
        Assert.True(slots[0].IsReady());
    }

    [Fact]
    public void AfterburnBoostsWhileHeld()
    {
        var (fuel, slots) = Fuel(Mod.FuelSkill(Main, recharge: 4f, cost: 0f, state: typeof(Afterburn)));
        var esf = fuel.GetComponent<ESFController>();
        var input = fuel.GetComponent<InputBankTest>();
        input.skill1.down = true;
        // posted is static, so it is cleared to make index 0 this case's first sound.
        AkSoundEngine.posted.Clear();
        slots[0].ExecuteIfReady();
        Assert.True(esf.motor.boosting);
        Assert.Equal("esf_boost", AkSoundEngine.posted[0].name);
        Host.Frame(10);
        // Ten frames at 0.04 each: 4 − 0.4 = 3.6.
        Assert.Equal(4f - 10 * 0.04f, fuel.fuelCurrent, 3);
        input.skill1.down = false;
        Host.Frame();
        Assert.False(esf.motor.boosting);
        Assert.IsType<Idle>(slots[0].stateMachine.state);
        Assert.Equal("esf_boost_stop", AkSoundEngine.posted[^1].name);
    }

    [Fact]
    public void AfterburnEnds()
    {
        var (fuel, slots) = Fuel(Mod.FuelSkill(Main, recharge: 4f, cost: 0f, state: typeof(Afterburn)));
        fuel.GetComponent<InputBankTest>().skill1.down = true;
        var body = fuel.GetComponent<CharacterBody>();
        body.inventory.items[DLC2Content.Items.IncreasePrimaryDamage] = 1;
        slots[0].ExecuteIfReady();
        Assert.Equal(1, body.increasePrimaryDamageStacks);
        // The DisableAllSkills buff ends Afterburn on the next frame.
        body.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, 1f);
        Host.Frame();
        Assert.IsType<Idle>(slots[0].stateMachine.state);

        body.buffs.Clear();
        slots[0].ExecuteIfReady();
        // With burnDuration 2 and frames of 0.02 s, as FlightTests' boost check also expects, 90
        // frames are 1.8 s and 105 are 2.1 s, either side of the burn's end.
        Host.Frame(90);
        Assert.IsType<Afterburn>(slots[0].stateMachine.state);
        Host.Frame(15);
        Assert.IsType<Idle>(slots[0].stateMachine.state);
    }

    [Fact]
    public void CrosshairSkillOverridesWhileAssigned()
    {
        var crosshair = new GameObject("ScopeCrosshair");
        var skill = new CrosshairSkillDef();
        Mod.Set(skill, "crosshair_prefab", crosshair);
        var (fuel, slots) = Fuel(skill);
        var body = fuel.GetComponent<CharacterBody>();
        Assert.Same(crosshair, CrosshairUtils.requests.Single(r => r.body == body).prefab);
        slots[0].skillDef = new RoR2.Skills.SkillDef();
        // Reassigning the slot's skill withdraws this body's crosshair request.
        Assert.DoesNotContain(CrosshairUtils.requests, r => r.body == body);
    }
}
