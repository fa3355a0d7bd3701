/*
 * Tests the body's entity states and components by building a body with Mod.Body, stepping
 * simulated time with Host.Frame and then reading positions, camera settings, buffs and recorded
 * effects and sounds. The static constructor runs once and injects prefabs, a material and camera
 * params into state fields through Mod.Configure. Each test instance then calls Mod.Start before
 * its test body runs. Still and Box set up a fixed body and obstacle colliders, so every measured
 * movement or hit comes from the state under test. Sounds and effects are checked through the
 * AkSoundEngine.posted and EffectManager.spawned logs.
 */
using System.Linq;
using System.Reflection;
using ESF;
using ESF.Components;
using ESF.EntityStates;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class StateTests
{
    /// <summary>
    /// Runs once for the class. The camera params asset is marked first-person, so the scope test
    /// can see isFirstPerson turn true when the toggle applies it and false when it leaves.
    /// </summary>
    static StateTests()
    {
        Mod.Configure(typeof(EsfPhaseJump), ("endPointPrefab", GameHost.Prefab("EndPoint")), ("effectMaterial", new Material((Shader)null)));
        var scope = ScriptableObject.CreateInstance<CharacterCameraParams>();
        scope.data.isFirstPerson.value = true;
        Mod.Configure(typeof(FirstPersonToggle), ("cameraParams", scope));
    }

    /// <summary>
    /// xUnit builds a new instance for each test, so Mod.Start runs before every test.
    /// </summary>
    public StateTests() => Mod.Start();

    /// <summary>
    /// The body's health component is put in its frozen state and gravity is turned off before the
    /// first frame. The body does not drift, and later position checks reflect only what the states
    /// do.
    /// </summary>
    static ESFController Still(params SkillDef[] skills)
    {
        var esf = Mod.Body(true, skills);
        esf.characterBody.healthComponent.isInFrozenState = true;
        esf.GetComponent<Rigidbody>().useGravity = false;
        Host.Frame();
        return esf;
    }

    /// <summary>
    /// Returns the collider so a caller can destroy it and swap in another obstacle, as
    /// JumpDeltaRules does.
    /// </summary>
    static Collider Box(Vector3 at, Vector3 size)
    {
        var box = new GameObject("Box").AddComponent<Collider>();
        box.size = size;
        box.transform.position = at;
        return box;
    }

    [Fact]
    public void PhaseJumpLeapsAlongVelocity()
    {
        // A stockToConsume of 0 lets the skill fire without spending stock.
        var esf = Still(new SkillDef { activationState = typeof(EsfPhaseJump), stockToConsume = 0 });
        // One stack of the item. The jump is expected to raise increasePrimaryDamageStacks to 2.
        esf.characterBody.inventory.items[DLC2Content.Items.IncreasePrimaryDamage] = 1;
        var slot = esf.GetComponent<SkillLocator>().allSkills[0];
        var rb = esf.GetComponent<Rigidbody>();
        // The velocity gives the jump direction along +z. The end-point marker is expected 10
        // units ahead.
        rb.velocity = new Vector3(0, 0, 5);
        // Clearing the log lets Single() below see only the jump's own sound.
        AkSoundEngine.posted.Clear();
        slot.ExecuteIfReady();
        var model = esf.characterBody.modelLocator.modelTransform.GetComponent<CharacterModel>();
        Assert.Equal("lanrania_esf_phase_skimmer", AkSoundEngine.posted.Single().name);
        Assert.Single(model.temporaryOverlays);
        Assert.Equal(2, esf.characterBody.increasePrimaryDamageStacks);
        Host.Frame();
        // The end point is a clone of the configured prefab, found by its "(Clone)" name one frame
        // after activation.
        var marker = GameObject.FindObjectsOfType<Transform>().Single(t => t.name == "EndPoint(Clone)");
        Assert.Equal(esf.transform.position.z + 10f, marker.position.z, 3);
        float before = esf.transform.position.z;
        Host.Frame(12);
        Assert.IsType<EsfPhaseJumpWinddown>(slot.stateMachine.state);
        // The body ends up 10 units from the jump plus 0.1 per frame over 12 frames. For example,
        // a start of z 0 gives 11.2. By then the overlay is gone and the marker is destroyed,
        // which makes it compare false.
        Assert.Equal(before + 12 * 0.1f + 10f, esf.transform.position.z, 2);
        Assert.Empty(model.temporaryOverlays);
        Assert.False(marker);
        // Thirteen more frames let the winddown finish and return the machine to Idle.
        Host.Frame(13);
        Assert.IsType<Idle>(slot.stateMachine.state);

        // A second body receives the winddown's serialized data to check how a remote copy is
        // placed.
        var copy = Still();
        var writer = new NetworkWriter();
        new EsfPhaseJumpWinddown { outer = esf.GetComponent<EntityStateMachine>() }.OnSerialize(writer);
        // The RTT is set between writing and reading. The copy's snapshot time is expected to be
        // the source's newest server time plus this 0.1.
        PlatformSystems.networkManager.filteredClientRttFixed = 0.1f;
        new EsfPhaseJumpWinddown { outer = copy.GetComponent<EntityStateMachine>() }.OnDeserialize(new NetworkReader(writer));
        Assert.Equal(esf.transform.position, copy.transform.position);
        var snapshot = copy.GetComponent<CharacterNetworkTransform>().snapshots.Single();
        Assert.Equal(esf.GetComponent<CharacterNetworkTransform>().newestNetSnapshot.serverTime + 0.1f, snapshot.serverTime, 4);
    }

    [Fact]
    public void JumpDeltaRules()
    {
        var esf = Still();
        var state = new EsfPhaseJump { outer = esf.GetComponent<EntityStateMachine>() };
        // Calls the private GetJumpDelta through reflection so its result can be checked without
        // running the state.
        Vector3 Delta(Vector3 direction) => (Vector3)typeof(EsfPhaseJump).GetMethod("GetJumpDelta", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(state, new object[] { direction });
        var ahead = new Vector3(0, 0, 10);
        Assert.Equal(ahead, Delta(ahead));
        // A 0.005 step is too short to count, so the delta is zero.
        Assert.Equal(Vector3.zero, Delta(new Vector3(0, 0, 0.005f)));
        // This box spans z 5 to 7 across the path. The 10-unit jump is cut to 0.95 × 4.5 = 4.275.
        var wall = Box(new Vector3(0, 0, 6), new Vector3(4, 4, 2));
        Assert.Equal(0.95f * 4.5f, Delta(ahead).z, 3);
        Object.Destroy(wall.gameObject);
        // The first wall is destroyed so that only this box counts. It spans z 0.5 to 1.5, right
        // at the start, and the delta becomes zero.
        Box(new Vector3(0, 0, 1), new Vector3(4, 4, 1));
        Assert.Equal(Vector3.zero, Delta(ahead));
    }

    [Fact]
    public void ScopeMovesTheCameraToFirstPerson()
    {
        // The first empty SkillDef fills slot 0, so the toggle sits in slot 1 and reads the skill2
        // input.
        var esf = Still(new SkillDef(), new SkillDef { activationState = typeof(FirstPersonToggle), stockToConsume = 0 });
        var slot = esf.GetComponent<SkillLocator>().allSkills[1];
        var input = esf.GetComponent<InputBankTest>();
        var camera = esf.GetComponent<CameraTargetParams>();
        // The press that starts the scope is held and already claimed, so it cannot also end the
        // state.
        input.skill2.PushState(true);
        input.skill2.hasPressBeenClaimed = true;
        slot.ExecuteIfReady();
        Assert.Same(esf.firstPersonPivot, camera.cameraPivotTransform);
        Assert.True(camera.currentCameraParamsData.isFirstPerson.value);
        Host.Frame(3);
        // Releasing and pressing again is a new press. In toggle mode it exits the scope on the
        // next frame, switches back to the third-person pivot and plays the scope-out sound.
        input.skill2.PushState(false);
        input.skill2.PushState(true);
        Host.Frame();
        Assert.IsType<Idle>(slot.stateMachine.state);
        Assert.True(input.skill2.hasPressBeenClaimed);
        Assert.Same(esf.thirdPersonPivot, camera.cameraPivotTransform);
        Assert.False(camera.currentCameraParamsData.isFirstPerson.value);
        Assert.Equal("Play_railgunner_m2_scope_out", AkSoundEngine.posted[^1].name);

        // With the toggle option off, the scope holds only while the button is down. The finally
        // block restores the shared config so later tests see toggle mode.
        Config.scopeToggle.entry.Value = false;
        try
        {
            slot.ExecuteIfReady();
            Host.Frame(2);
            Assert.IsType<FirstPersonToggle>(slot.stateMachine.state);
            input.skill2.PushState(false);
            Host.Frame();
            Assert.IsType<Idle>(slot.stateMachine.state);
        }
        finally { Config.scopeToggle.entry.Value = true; }
    }

    [Fact]
    public void SpawnStateShieldsThenReturnsToMain()
    {
        // Mod.Body is used without Still, so the body starts in SpawnState with the teleport
        // effect prefab that Run provides.
        Run.instance.teleportEffectPrefab = GameHost.Prefab("TeleportEffect");
        var esf = Mod.Body();
        var machine = esf.GetComponent<EntityStateMachine>();
        Assert.IsType<SpawnState>(machine.state);
        Assert.Equal(3f, esf.characterBody.buffs[RoR2Content.Buffs.HiddenInvincibility]);
        Assert.NotNull(esf.characterBody.modelLocator.modelTransform.GetComponent<TeleportOutController>());
        Assert.Contains(EffectManager.spawned, e => e.prefab == Run.instance.teleportEffectPrefab);
        Assert.Equal(SpawnTeleporterState.soundString, AkSoundEngine.posted[^1].name);
        // During the spawn state, an interrupt at Frozen priority is refused. The state only
        // leaves to Idle once a frame has passed.
        Assert.False(machine.SetInterruptState(new Idle(), InterruptPriority.Frozen));
        Host.Frame();
        Assert.IsType<Idle>(machine.state);
    }

    [Fact]
    public void SkinSetupReplacesHurtboxesAndColliders()
    {
        var esf = Still();
        var group = esf.characterBody.hurtBoxGroup;
        Assert.Equal("esf_death", esf.characterBody.sfxLocator.deathSound);
        // The replacement hurtboxes are instantiated, so "(Clone)" is stripped before comparing
        // names. Their order is main, wing, tail.
        Assert.Equal(new[] { "MainHurtBox", "Wing", "Tail" }, group.hurtBoxes.Select(h => h.name.Replace("(Clone)", "")));
        Assert.Equal(1, group.bullseyeCount);
        Assert.All(group.hurtBoxes, h => Assert.Same(esf.characterBody.healthComponent, h.healthComponent));
        Assert.Equal(3, group.GetComponent<CharacterModel>().hurtBoxInfos.Length);
        // Only one collider is left on the body: a convex mesh collider using the "hull" mesh.
        var collider = Assert.IsType<MeshCollider>(esf.GetComponents<Collider>().Single());
        Assert.True(collider.convex);
        Assert.Equal("hull", collider.sharedMesh.name);
        Assert.Same(group.transform, esf.characterBody.modelChangedTo);
    }

    [Fact]
    public void KnockbackAndPulls()
    {
        // A 200 z impulse and a 1 x displacement become a velocity of 2 in z and 1.4 in x after
        // one frame.
        var esf = Still();
        var rb = esf.GetComponent<Rigidbody>();
        ((IPhysMotor)esf).ApplyForceImpulse(new PhysForceInfo { force = new Vector3(0, 0, 200) });
        ((IDisplacementReceiver)esf).AddDisplacement(new Vector3(1, 0, 0));
        Host.Frame();
        Assert.Equal(new Vector3(1.4f, 0, 2f), rb.velocity);

        // Without authority the impulse is ignored, and the velocity stays as before.
        esf.GetComponent<NetworkIdentity>().hasAuthority = false;
        esf.ApplyForceImpulse(new PhysForceInfo { force = new Vector3(0, 0, 200) });
        Host.Frame();
        Assert.Equal(new Vector3(1.4f, 0, 2f), rb.velocity);

        var writer = new NetworkWriter();
        // A round trip through the generated writer and reader keeps both the force and _flags,
        // here 300.
        Unity.GeneratedNetworkCode._WritePhysForceInfo_None(writer, new PhysForceInfo { force = new Vector3(1, 2, 3), _flags = 300 });
        var read = Unity.GeneratedNetworkCode._ReadPhysForceInfo_None(new NetworkReader(writer));
        Assert.Equal((new Vector3(1, 2, 3), 300), (read.force, read._flags));
    }
}
