/*
 * Tests the weapon states and their projectiles by firing a skill on a prepared body, stepping
 * frames and reading the damage recorded on enemy health components and the effects and sounds
 * that were spawned. The static constructor wires fields into the states and projectile prefabs
 * once. These include AirHammer's blast radius, Banshee's loop sounds, the hornet's light, the
 * bomb's own components and the 20-point arc renderer. Each test instance starts the mod and
 * clears EffectManager.spawned, so Shots counts only the current test's tracers. Armed, Wall and
 * Enemy build a held-fire body, thin barriers across the z axis and monster-team targets at given
 * points.
 */
using System.Linq;
using ESF;
using ESF.Components;
using ESF.EntityStates;
using EntityStates;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class WeaponTests
{
    static WeaponTests()
    {
        Mod.Configure(typeof(AirHammer), ("blastRadius", 10f));
        Mod.Configure(typeof(Banshee), ("soundLoopBegin", "banshee_loop"), ("soundLoopStop", "banshee_stop"));
        // Projectile prefabs are looked up by name in the first loaded content pack.
        var pack = ContentManager.allLoadedContentPacks[0];
        var hornet = pack.projectilePrefabs.Find("Esf_HornetProjectile");
        Mod.Set(hornet.GetComponent<HornetMissile>(), "light_prefab", GameHost.Prefab("Light", typeof(Light)).GetComponent<Light>());
        Mod.Configure(typeof(FireHornet), ("projectile_prefab", hornet));
        // The bomb prefab's explosion and rigidbody fields are filled from components on the same
        // object.
        var bomb = pack.projectilePrefabs.Find("VelocityBomb").GetComponent<VelocityBomb>();
        bomb.explosion = bomb.GetComponent<ProjectileExplosion>();
        bomb.rigidBody = bomb.GetComponent<Rigidbody>();
        bomb.antiGravCoef = 0.5f;
        var line = GameHost.Prefab("Arc", typeof(LineRenderer));
        // The arc has 20 points. VelocityBombDropsAlongItsArc compares the bomb against points 1
        // to 14.
        line.GetComponent<LineRenderer>().positionCount = 20;
        Mod.Configure(typeof(AimBomb), ("bombBayString", "BombBay"), ("lineRendererPrefab", line), ("projectilePrefab", bomb.gameObject), ("antiGravCoef", 0.5f));
    }

    public WeaponTests()
    {
        Mod.Start();
        // The spawned-effect log is shared, so it is cleared here to keep tracer counts per test.
        EffectManager.spawned.Clear();
    }

    /// <summary>
    /// Skill1 is left held down, so held-fire states keep firing until a test sets down to false.
    /// </summary>
    static (ESFController esf, GenericSkill slot) Armed(System.Type state, int stock = 1)
    {
        var esf = Mod.Body(true, new SkillDef { activationState = state, baseMaxStock = stock, stockToConsume = 0 });
        esf.characterBody.healthComponent.isInFrozenState = true;
        esf.GetComponent<Rigidbody>().useGravity = false;
        Host.Frame();
        esf.GetComponent<InputBankTest>().skill1.down = true;
        return (esf, esf.GetComponent<SkillLocator>().allSkills[0]);
    }

    /// <summary>
    /// A 10 by 10 panel only 0.01 thick, facing along z. A layer of 1 puts it on a layer the
    /// weapons ignore in AirHammerRules.
    /// </summary>
    static Collider Wall(float z, int layer = 0)
    {
        var wall = new GameObject("Wall") { layer = layer }.AddComponent<Collider>();
        wall.size = new Vector3(10, 10, 0.01f);
        wall.transform.position = new Vector3(0, 0, z);
        return wall;
    }

    /// <summary>
    /// The monster team makes the target hostile to the body. Hits are read back from damageTaken.
    /// </summary>
    static HealthComponent Enemy(Vector3 at)
    {
        var enemy = new GameObject("Enemy");
        enemy.AddComponent<TeamComponent>().teamIndex = TeamIndex.Monster;
        enemy.transform.position = at;
        return enemy.AddComponent<HealthComponent>();
    }

    static int Shots(GameObject tracer) => EffectManager.spawned.Count(e => e.prefab == tracer);

    [Fact]
    public void AirHammerBlastsAtTheWall()
    {
        var (esf, slot) = Armed(typeof(AirHammer));
        Wall(15);
        var enemy = Enemy(new Vector3(0, 0, 15));
        slot.ExecuteIfReady();
        // A wall and enemy at z 15 take one hit of 0.625 × 12 = 7.5. AirHammer reuses Banshee's
        // tracer prefab, so one tracer is counted.
        Assert.Equal(0.625f * 12f, enemy.damageTaken.Single().damage, 1);
        Assert.Contains(EffectManager.spawned, e => e.prefab == AirHammer.blastEffectPrefab);
        Assert.Equal(1, Shots(Banshee.tracerPrefab));
    }

    [Fact]
    public void AirHammerRules()
    {
        var (esf, slot) = Armed(typeof(AirHammer));
        // The layer-1 wall at z 3 is not hit, so the blast reaches the z 30 wall instead. The near
        // enemy takes nothing and the far one takes 0.25 × 12 = 3.
        Wall(3, layer: 1);
        Wall(30);
        var near = Enemy(new Vector3(0, 0, 3));
        var far = Enemy(new Vector3(0, 0, 30));
        slot.ExecuteIfReady();
        Assert.Empty(near.damageTaken);
        Assert.Equal(0.25f * 12f, far.damageTaken.Single().damage, 1);

        (esf, slot) = Armed(typeof(AirHammer));
        // At z 4 the full 12 applies. Across these cases damage falls with range: 12 at 4, 7.5 at
        // 15 and 3 at 30.
        Wall(4);
        var close = Enemy(new Vector3(0, 0, 4));
        slot.ExecuteIfReady();
        Assert.Equal(12f, close.damageTaken.Single().damage, 1);
        // RollBleedMask sets the bleed proc when called with 0 and not when called with 100.
        Assert.True(Plugin.RollBleedMask(0f, null).HasProc(ProcType.BleedOnHit));
        Assert.False(Plugin.RollBleedMask(100f, null).HasProc(ProcType.BleedOnHit));
    }

    [Fact]
    public void BansheeFiresWhileHeld()
    {
        var (esf, slot) = Armed(typeof(Banshee));
        Wall(15);
        var enemy = Enemy(new Vector3(0, 0, 15));
        AkSoundEngine.posted.Clear();
        slot.ExecuteIfReady();
        // The loop-start sound is posted first, as the state enters.
        Assert.Equal("banshee_loop", AkSoundEngine.posted[0].name);
        Host.Frame();
        Assert.Equal(1, Shots(Banshee.tracerPrefab));
        // One frame fires one shot, dealing 0.935 × 12 = 11.22.
        Assert.Equal(0.935f * 12f, enemy.damageTaken.Single().damage, 1);
        esf.GetComponent<InputBankTest>().skill1.down = false;
        Host.Frame();
        Assert.IsType<Idle>(slot.stateMachine.state);
        // Releasing the button returns to Idle and posts the configured loop-stop sound last.
        Assert.Equal("banshee_stop", AkSoundEngine.posted[^1].name);
    }

    [Fact]
    public void BansheeRules()
    {
        var (esf, slot) = Armed(typeof(Banshee));
        esf.characterBody.attackSpeed = 10f;
        slot.ExecuteIfReady();
        Host.Frame(3);
        // At attack speed 10, three frames give 1 + (int)(0.0402 / 0.0075) = 1 + 5 = 6 shots.
        Assert.Equal(1 + (int)((0.06f - 0.0198f) / 0.0075f), Shots(Banshee.tracerPrefab));
        esf.characterBody.attackSpeed = 1f;
        // At attack speed 1, four more frames bring the total to 9.
        Host.Frame(4);
        Assert.Equal(9, Shots(Banshee.tracerPrefab));
        // The disable-all-skills buff forces the machine back to Idle.
        esf.characterBody.AddTimedBuff(DLC2Content.Buffs.DisableAllSkills, 1f);
        Host.Frame();
        Assert.IsType<Idle>(slot.stateMachine.state);

        (esf, slot) = Armed(typeof(Banshee));
        Wall(70);
        var far = Enemy(new Vector3(0, 0, 70));
        slot.ExecuteIfReady();
        Host.Frame();
        // At z 70 the shot deals 0.4 of the close damage: 0.4 × 11.22 ≈ 4.49.
        Assert.Equal(0.4f * 0.935f * 12f, far.damageTaken.Single().damage, 1);
    }

    [Fact]
    public void ScytheLaserFiresItsCountThenWindsDown()
    {
        var (esf, slot) = Armed(typeof(ScytheLaserCharge));
        // A high attack speed lets the charge end in one frame and the whole volley of 6 fire in
        // the next.
        esf.characterBody.attackSpeed = 20f;
        slot.ExecuteIfReady();
        Host.Frame();
        Assert.IsType<ScytheLaserFire>(slot.stateMachine.state);
        Host.Frame();
        Assert.Equal(6, Shots(ScytheLaserFire.tracerPrefab));
        Assert.IsType<ScytheLaserWindDown>(slot.stateMachine.state);
        Host.Frame();
        Assert.IsType<Idle>(slot.stateMachine.state);
    }

    [Fact]
    public void HornetMissileFliesAndBlasts()
    {
        var (esf, slot) = Armed(typeof(FireHornet));
        // The body is moving at 10 along z. The missile is expected near 20, between 19 and 21.
        esf.GetComponent<Rigidbody>().velocity = new Vector3(0, 0, 10);
        Wall(50);
        var enemy = Enemy(new Vector3(0, 0, 2));
        slot.ExecuteIfReady();
        var missile = ProjectileManager.instance.firedProjectiles[^1];
        Host.Frame();
        var light = UnityEngine.Object.FindObjectsOfType<Light>().Single();
        Assert.True(light.enabled);
        // The light is placed at the aimed hit point on the wall at z 50.
        Assert.Equal(50f, light.transform.position.z, 1);
        Assert.InRange(missile.GetComponent<Rigidbody>().velocity.z, 19f, 21f);
        // Hitting the owner's own hurtbox leaves the missile alive.
        Host.Collide(missile, new Collision { collider = esf.characterBody.hurtBoxGroup.hurtBoxes[0].collider });
        Assert.True(missile);
        // Hitting a wall destroys the missile. The enemy at z 2 takes 9 × 12 = 108.
        Host.Collide(missile, new Collision { collider = Wall(1) });
        Assert.False(missile);
        Assert.Equal(9f * 12f, enemy.damageTaken.Single().damage, 3);
        Host.Frame(25);
        Assert.IsType<Idle>(slot.stateMachine.state);
    }

    [Fact]
    public void HornetRules()
    {
        // Accelerate caps growth at the limit, so 99 + 5 becomes 100. A speed already above the
        // limit, 120, keeps its magnitude rather than being cut.
        Assert.Equal(new Vector3(0, 0, 100), HornetMissile.Accelerate(new Vector3(0, 0, 99), new Vector3(0, 0, 5), 100f));
        Assert.Equal(120f, HornetMissile.Accelerate(new Vector3(0, 0, 120), new Vector3(5, 0, 5), 100f).magnitude, 3);

        var remote = Mod.Body();
        // A body without authority is moved 0.2 in z over one frame. This gives the hornet a
        // velocity to start from when fired from a remote owner.
        remote.GetComponent<NetworkIdentity>().hasAuthority = false;
        Host.Frame();
        remote.transform.position += new Vector3(0, 0, 0.2f);
        Host.Frame();
        ProjectileManager.instance.FireProjectile(new FireProjectileInfo { projectilePrefab = ContentManager.allLoadedContentPacks[0].projectilePrefabs.Find("Esf_HornetProjectile"), owner = remote.gameObject, rotation = Quaternion.identity });
        Host.Frame();
        Assert.InRange(ProjectileManager.instance.firedProjectiles[^1].GetComponent<Rigidbody>().velocity.z, 19f, 21f);
        // After 200 frames the missile has destroyed itself.
        Host.Frame(200);
        Assert.False(ProjectileManager.instance.firedProjectiles[^1]);
    }

    [Fact]
    public void VelocityBombDropsAlongItsArc()
    {
        var (esf, slot) = Armed(typeof(AimBomb), stock: 2);
        slot.ExecuteIfReady();
        Host.Frame();
        // The arc preview is read while aiming. Releasing fires the bomb and spends both stocks.
        var arc = UnityEngine.Object.FindObjectsOfType<LineRenderer>().Single().positions;
        esf.GetComponent<InputBankTest>().skill1.down = false;
        Host.Frame();
        Assert.Equal(0, slot.stock);
        var bomb = ProjectileManager.instance.firedProjectiles[^1];
        // Collisions between the bomb and its owner's hurtbox are ignored.
        Assert.True(Physics.GetIgnoreCollision(bomb.GetComponent<Collider>(), esf.characterBody.hurtBoxGroup.hurtBoxes[0].collider));
        for (int i = 1; i < 15; i++)
        {
            Host.Frame();
            Assert.True(Vector3.Distance(arc[i], bomb.transform.position) < 0.05f, $"{i}: {arc[i]} {bomb.transform.position}");
        }
        var enemy = Enemy(bomb.transform.position);
        // An impact at 30 units per second detonates the bomb, which deactivates it and deals 22 ×
        // 12 = 264.
        Host.Collide(bomb, new Collision { relativeVelocity = new Vector3(0, -30, 0) });
        Assert.False(bomb.activeSelf);
        Assert.Equal(22f * 12f, enemy.damageTaken.Single().damage, 3);
    }

    [Fact]
    public void VelocityBombRules()
    {
        var (esf, slot) = Armed(typeof(AimBomb), stock: 2);
        slot.ExecuteIfReady();
        Host.Frame();
        esf.GetComponent<InputBankTest>().skill1.down = false;
        Host.Frame();
        var bomb = ProjectileManager.instance.firedProjectiles[^1];
        var enemy = Enemy(bomb.transform.position);
        // An impact at 10 is too soft and leaves the bomb active.
        Host.Collide(bomb, new Collision { relativeVelocity = new Vector3(0, -10, 0) });
        Assert.True(bomb.activeSelf);

        NetworkServer.active = false;
        // With the server inactive, a detonate command given NaN deals no damage.
        bomb.GetComponent<VelocityBomb>().CallCmdDetonate(float.NaN);
        Assert.Empty(enemy.damageTaken);
        // An impact at 60 deals twice the 30-speed damage: 2 × 264 = 528.
        Host.Collide(bomb, new Collision { relativeVelocity = new Vector3(0, -60, 0) });
        Assert.Equal(2f * 22f * 12f, enemy.damageTaken.Single().damage, 3);
    }
}
