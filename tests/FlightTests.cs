/*
 * Flight tests build a craft through Mod, step the game with Host.Frame, and check the body's
 * motion, the motor's look state, the camera rig and the speed readout against fixed numbers.
 * Static input and config flags are set inside a case and put back before it ends, because every
 * case shares them.
 */
using ESF;
using ESF.Components;
using Lanrania;
using RoR2;
using RoR2.CameraModes;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

public class FlightTests
{
    public FlightTests() => Mod.Start();

    /// <summary>
    /// Runs one frame so the new body's components have started, then zeroes its velocity so each
    /// check starts from rest.
    /// </summary>
    static (ESFController esf, Rigidbody rb, InputBankTest input) Fly(bool player = true)
    {
        var esf = Mod.Body(player);
        Host.Frame();
        var rb = esf.GetComponent<Rigidbody>();
        rb.velocity = Vector3.zero;
        return (esf, rb, esf.GetComponent<InputBankTest>());
    }

    [Fact]
    public void ThrustMovesAndTiltsThrusters()
    {
        var (esf, rb, input) = Fly();
        input.rawMoveData = new Vector2(0, 1);
        Host.Frame(50);
        Assert.InRange(rb.velocity.z, 38f, 39f);
        Assert.Equal(-0.3f * 9.81f, rb.velocity.y, 1);
        Assert.NotEqual(0f, esf.currentThrusterAngle);
        var left = esf.transform.Find("Model/ThrusterL");
        // Turning the thruster's local forward axis back by the expected Euler angle must give
        // forward again: the left thruster is pitched by minus the thruster angle, the right by
        // −180 minus it, and roll about that axis goes unchecked.
        Assert.True(Quaternion.Inverse(Quaternion.Euler(new Vector3(-esf.currentThrusterAngle, 0, 0))) * left.localRotation * Vector3.forward == Vector3.forward);
        Assert.True(Quaternion.Inverse(Quaternion.Euler(new Vector3(-180 - esf.currentThrusterAngle, 0, 0))) * esf.transform.Find("Model/ThrusterR").localRotation * Vector3.forward == Vector3.forward);
    }

    [Fact]
    public void ThrustRules()
    {
        var (esf, rb, input) = Fly();
        input.rawMoveData = new Vector2(0, -1);
        Host.Frame(50);
        // Reverse thrust is far weaker: fifty frames leave about −2.5 to −2.8, against 38 to 39
        // going forward.
        Assert.InRange(rb.velocity.z, -2.8f, -2.5f);

        (esf, rb, input) = Fly();
        input.jump.PushState(true);
        Host.Frame(50);
        Assert.InRange(rb.velocity.y, 30f, 52f);

        (esf, rb, _) = Fly();
        // Input.held is static, so the key is cleared after the check; otherwise it would keep
        // pushing later cases down.
        Input.held.Add(KeyCode.LeftShift);
        Host.Frame(50);
        Assert.InRange(rb.velocity.y, -30f, -15f);
        Input.held.Clear();

        (esf, rb, input) = Fly();
        esf.motor.boosting = true;
        input.rawMoveData = new Vector2(0, 1);
        Host.Frame();
        // One boosted frame: 45 × 1.6 × 0.02 = 1.44 forward.
        Assert.Equal(45f * 1.6f * 0.02f, rb.velocity.z, 3);

        (esf, rb, input) = Fly();
        esf.characterBody.healthComponent.isInFrozenState = true;
        input.rawMoveData = new Vector2(0, 1);
        Host.Frame(5);
        Assert.Equal(0f, rb.velocity.z);

        // An AI body steers from moveVector and aimDirection rather than raw input: aimed at +x,
        // it yaws that way and still gains forward speed.
        var ai = Mod.Body(player: false);
        ai.GetComponent<InputBankTest>().aimDirection = Vector3.right;
        ai.GetComponent<InputBankTest>().moveVector = Vector3.forward;
        Host.Frame(50);
        Assert.True(ai.transform.forward.x > 0.01f);
        Assert.True(ai.velocity.z > 10f);

        var remote = Mod.Body();
        // Without authority the body ignores its input and gains no forward speed.
        remote.GetComponent<NetworkIdentity>().hasAuthority = false;
        remote.GetComponent<InputBankTest>().rawMoveData = new Vector2(0, 1);
        Host.Frame(5);
        Assert.Equal(0f, remote.velocity.z);
    }

    [Fact]
    public void MouseLookTurnsTheCraft()
    {
        var (esf, rb, _) = Fly();
        var rig = new GameObject("Rig").AddComponent<CameraRigController>();
        rig.target = esf.gameObject;
        rig.lookInput = new Vector2(0, 60);
        Host.Frame(2);
        Assert.Same(CameraModeESF.playerCamera, rig.cameraMode);
        // 60 units of vertical look end up as about −0.55 of pitch rate in the craft's local
        // frame.
        Assert.Equal(-0.55f, esf.transform.InverseTransformDirection(rb.angularVelocity).x, 2);
    }

    [Fact]
    public void LookRules()
    {
        var (esf, rb, _) = Fly();
        rb.angularVelocity = new Vector3(-2.5f, 0, 0);
        esf.motor.AccumulateMouseInput(new Vector2(0, 60));
        // 60 units of vertical mouse give −0.25 of pitch, and the excess is that plus the −2.5 the
        // body already spins at: −2.75.
        Assert.Equal(-2.75f, esf.motor.excessAv.x, 3);
        Assert.Equal(-0.25f, Mod.Field<Vector3>(esf.motor, "accumulatedAv").x, 3);
        rb.angularVelocity = Vector3.zero;
        Host.Frame();
        Assert.Equal(-0.24f, esf.motor.excessAv.x, 3);

        (esf, _, _) = Fly();
        esf.characterBody.master = null;
        // Only checks that a frame with no master does not throw.
        Host.Frame();

        (esf, _, _) = Fly();
        esf.motor.AccumulateMouseInput(new Vector2(40, 0));
        // By default horizontal mouse goes to roll: 40 × 4/60 ≈ 2.67, negative on z.
        Assert.Equal(new Vector3(0, 0, -4f / 60f * 40f), Mod.Field<Vector3>(esf.motor, "accumulatedAv"));
        // Swapping yaw and roll moves it onto y with the opposite sign; the flag is static, so
        // finally restores it for other cases.
        Config.swapYawRoll.entry.Value = true;
        esf.characterBody.inventory.items[RoR2Content.Items.JumpBoost] = 3;
        try
        {
            (esf, _, _) = Fly();
            esf.characterBody.inventory.items[RoR2Content.Items.JumpBoost] = 3;
            esf.motor.AccumulateMouseInput(new Vector2(40, 0));
            Assert.Equal(new Vector3(0, 4.96f, 0), Mod.Field<Vector3>(esf.motor, "accumulatedAv"));
        }
        finally { Config.swapYawRoll.entry.Value = false; }
    }

    /// <summary>
    /// A frozen body without gravity stays put, so the rig can settle behind it.
    /// </summary>
    static CameraRigController Camera(out ESFController esf)
    {
        esf = Mod.Body();
        esf.characterBody.healthComponent.isInFrozenState = true;
        esf.GetComponent<Rigidbody>().useGravity = false;
        var rig = new GameObject("Rig").AddComponent<CameraRigController>();
        rig.target = esf.gameObject;
        return rig;
    }

    [Fact]
    public void CameraFollowsBehindTheCraft()
    {
        var rig = Camera(out var esf);
        Host.Frame(100);
        // Once settled, the camera sits 1.6 up and 5 × √0.5 ≈ 3.54 behind the craft.
        Assert.True(Vector3.Distance(new Vector3(0, 1.6f, -5f * Mathf.Sqrt(0.5f)), rig.currentCameraState.position) < 0.01f);
    }

    [Fact]
    public void CameraRules()
    {
        var rig = Camera(out var esf);
        Host.Frame(100);
        var wall = new GameObject("Wall").AddComponent<Collider>();
        wall.size = new Vector3(10, 10, 1);
        wall.transform.position = new Vector3(0, 1.6f, -2.5f);
        Host.Frame();
        float walled = rig.currentCameraState.position.z;
        // The wall spans z −3 to −2, so the camera is pulled in front of its near face, to between
        // −2 and −1.8.
        Assert.InRange(walled, -2f, -1.8f);
        UnityEngine.Object.Destroy(wall.gameObject);
        Host.Frame();
        // With the wall gone the camera backs off, but one frame is not enough to reach −3.54
        // again.
        Assert.InRange(rig.currentCameraState.position.z, -3.5f, walled - 0.001f);

        esf.transform.rotation = Quaternion.Euler(new Vector3(0, 0, 45));
        Host.Frame();
        Assert.True(rig.currentCameraState.rotation * Vector3.up == Vector3.up);
        Config.tpCameraRoll.entry.Value = true;
        Host.Frame();
        // The flag is reset before the assert, so a failure does not leave it on for other cases.
        Config.tpCameraRoll.entry.Value = false;
        Assert.True(rig.currentCameraState.rotation * Vector3.up == esf.transform.up);

        var data = CharacterCameraParamsData.basic;
        data.isFirstPerson.value = true;
        esf.GetComponent<CameraTargetParams>().AddParamsOverride(new() { cameraParamsData = data, priority = 1 }, 0);
        Host.Frame();
        // A first-person override of priority 1 puts the camera at (0, 1.6, 0), with no offset
        // behind.
        Assert.True(rig.currentCameraState.position == new Vector3(0, 1.6f, 0));

        var context = new CameraModeBase.CameraModeContext { cameraInfo = new() { cameraRigController = rig }, targetInfo = new() { isSprinting = true } };
        rig.lookInput = new Vector2(10, 0);
        CameraModeESF.playerCamera.CollectLookInputInternal(null, context, out var result);
        // While sprinting, look input is doubled: 10 becomes 20.
        Assert.Equal(20f, result.lookInput.x);
    }

    [Fact]
    public void SpeedReadoutShowsSpeed()
    {
        var rig = Camera(out var esf);
        Mod.Hud(esf.gameObject);
        esf.GetComponent<Rigidbody>().velocity = new Vector3(10, 0, 0);
        Host.Frame();
        // 10 m/s reads as 36, which is 10 × 3.6, the speed in km/h.
        Assert.Equal("v:  36\n", Mod.Text(ESFController.textHud));
        Assert.Equal(new Vector2(600, 500), Mod.Field<GameObject>(ESFController.textHud, "objhud").GetComponent<RectTransform>().anchoredPosition);
    }

    [Fact]
    public void ReadoutRules()
    {
        var rig = Camera(out var esf);
        var hud = Mod.Hud(esf.gameObject);
        Host.Frame();
        hud.targetBodyObject = null;
        Host.Frame();
        Assert.Equal("", Mod.Text(ESFController.textHud));

        var toggle = Mod.Field<BepInEx.Configuration.ConfigEntry<bool>>(ESFController.textHud, "toggleEntry");
        var size = Mod.Field<BepInEx.Configuration.ConfigEntry<int>>(ESFController.textHud, "fontsizeEntry");
        toggle.Value = false;
        // Turning the toggle off makes Mod.Text give null rather than empty text.
        Assert.Null(Mod.Text(ESFController.textHud));
        size.Value = 0;
        toggle.Value = true;
        hud.targetBodyObject = esf.gameObject;
        Host.Frame();
        // A font size of 0 falls back to 36 once the readout is shown again, and a new size takes
        // effect at once, with no frame between.
        Assert.Equal(36f, Mod.TextMesh(ESFController.textHud).fontSize);
        size.Value = 16;
        Assert.Equal(16f, Mod.TextMesh(ESFController.textHud).fontSize);
    }
}
