/*
 * Tests the screen-position option window built on Risk of Options. Open presses a registered
 * button and returns the single window. Row, Slider, Field and Click look up children by the names
 * the window's ChildLocator maps. The checks cover sliders and text fields that mirror each other,
 * how Apply, Cancel, Default and Escape change the saved config, and how options are built when
 * the bundle is missing.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using ESF.Components;
using Lanrania.RoO;
using RiskOfOptions;
using RiskOfOptions.Components.Options;
using RiskOfOptions.Options;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class OptionsTests
{
    public OptionsTests() => Mod.Start();

    static GameObject Open(string name = "ESF Text text")
    {
        // Last picks the most recently registered button with that name. Single throws unless
        // exactly one window is open.
        ModSettingsManager.options.OfType<GenericButtonOption>().Last(o => o.name == name).onButtonPressed();
        return Object.FindObjectsOfType<Vector2ScreenBehaviour>().Single().gameObject;
    }

    static Transform Row(GameObject window, string name) => window.GetComponent<ChildLocator>().FindChild(name);
    static Slider Slider(GameObject window, string row) => Row(window, row).GetComponentInChildren<Slider>();
    static TMP_InputField Field(GameObject window, string row) => Row(window, row).GetComponentInChildren<TMP_InputField>();
    static void Click(GameObject window, string button) => Row(window, button).GetComponent<HGButton>().onClick.Invoke();
    /// <summary>
    /// Binding a key that already exists returns the existing entry, so the zero default given here
    /// is ignored.
    /// </summary>
    static Vector2 Position => Mod.plugin.Config.Bind("ESF Text", "Position", Vector2.zero).Value;

    [Fact]
    public void WindowMovesTheReadout()
    {
        ESFController.textHud.UpdateText("v: 0");
        Host.Frame();
        var window = Open();
        // The defaults are 600 and 500, with ranges of 0 to 1920 and 0 to 1080.
        Assert.Equal((0f, 1920f, 600f), (Slider(window, "PositionX").minValue, Slider(window, "PositionX").maxValue, Slider(window, "PositionX").value));
        Assert.Equal((0f, 1080f, 500f), (Slider(window, "PositionY").minValue, Slider(window, "PositionY").maxValue, Slider(window, "PositionY").value));
        Field(window, "PositionX").onEndEdit.Invoke("700");
        Slider(window, "PositionY").value = 400;
        // Moving a slider rewrites its field's text.
        Assert.Equal("400", Field(window, "PositionY").text);
        Click(window, "Apply");
        try
        {
            // Apply destroys the window, which makes Unity's bool false, then saves the position
            // and moves the readout.
            Assert.False(window);
            Assert.Equal(new Vector2(700, 400), Position);
            Assert.Equal(new Vector2(700, 400), Mod.TextMesh(ESFController.textHud).GetComponent<RectTransform>().anchoredPosition);
        }
        finally { Mod.plugin.Config.Bind("ESF Text", "Position", Vector2.zero).Value = new Vector2(600, 500); }
    }

    [Fact]
    public void ControlRules()
    {
        var window = Open();
        var x = Field(window, "PositionX");
        // Out-of-range input is clamped, here 5000 to 1920.
        x.onEndEdit.Invoke("5000");
        Assert.Equal((1920f, "1920"), (Slider(window, "PositionX").value, x.text));
        // Text that does not parse leaves the previous value in place.
        x.onSubmit.Invoke("abc");
        Assert.Equal("1920", x.text);
        x.onEndEdit.Invoke("700.6");
        // The slider keeps 700.6 while the field shows the rounded 701.
        Assert.Equal((700.6f, "701"), (Slider(window, "PositionX").value, x.text));
        var size = Field(window, "Size");
        Assert.Equal((5f, 36f, 16f), (Slider(window, "Size").minValue, Slider(window, "Size").maxValue, Slider(window, "Size").value));
        size.onEndEdit.Invoke("12.7");
        // Size turns 12.7 into 12 on both the slider and the text. The fraction is dropped, not
        // rounded as the position display is.
        Assert.Equal((12f, "12"), (Slider(window, "Size").value, size.text));
        var box = Row(window, "ToggleBox").GetComponent<Image>();
        Assert.Equal("on", box.sprite.name);
        Click(window, "Toggle");
        Assert.Equal("off", box.sprite.name);

        // Default resets the controls to 600, 16 and on without saving anything.
        Click(window, "Default");
        Assert.Equal((600f, 16f, "on"), (Slider(window, "PositionX").value, Slider(window, "Size").value, box.sprite.name));
        x.onEndEdit.Invoke("100");
        Click(window, "Cancel");
        Assert.False(window);
        window = Open();
        Field(window, "PositionX").onEndEdit.Invoke("100");
        // Escape closes the window without saving, just as Cancel does, so the config stays at
        // 600, 500.
        window.GetComponent<RooEscapeRouter>().escapePressed.Invoke();
        Assert.False(window);
        Assert.Equal(new Vector2(600, 500), Position);
    }

    [Fact]
    public void OptionRules()
    {
        var entry = Mod.plugin.Config.Bind("Test", "Position", new Vector2(10, 10));
        // Clearing the cached static prefab forces the next option to look for the bundle again.
        // With the prefab cleared, that lookup fails and is logged.
        typeof(Vector2ScreenOption).GetField("prefab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        new Vector2ScreenOption(entry, new Vector2ScreenOption.DotInfo(new(.5f, .5f), new(.5f, .5f), new(.5f, .5f), Vector2.zero));
        Assert.EndsWith("failed to find lanrania assetbundle", Debug.messages.Last());

        string file = Path.Combine(GameHost.pluginFolder, "Assets", "Sub", "lanrania");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, "");
        // An empty file named lanrania under a subfolder of Assets, registered with the window, is
        // enough for the second build to succeed.
        new AssetBundle(file, AssetBundle.LoadFromFile(Path.Combine(GameHost.pluginFolder, "Assets", "lanrania")).LoadAsset<GameObject>("TextHud Screen"));
        new Vector2ScreenOption(entry, "Test", "Test", new Vector2ScreenOption.DotInfo(new(.5f, .5f), new(.5f, .5f), new(.5f, .5f), Vector2.zero), 16f);
        File.Delete(file);
        var window = Open("Test");
        // The dot is anchored at the centre, so the X range starts at -1920 / 2 = -960.
        Assert.Equal(-960f, Slider(window, "PositionX").minValue);
        // This option shows neither the toggle row nor the size row.
        Assert.False(Row(window, "ToggleParent").gameObject.activeSelf);
        Assert.False(Row(window, "Size").gameObject.activeSelf);

        int count = ModSettingsManager.options.Count;
        // Without Risk of Options listed, AddRoOVector2Option registers nothing. The finally block
        // lists it again for the other tests.
        Chainloader.PluginInfos.Remove("com.rune580.riskofoptions");
        try
        {
            ESFController.textHud.AddRoOVector2Option();
            Assert.Equal(count, ModSettingsManager.options.Count);
        }
        finally { Chainloader.PluginInfos["com.rune580.riskofoptions"] = new BepInEx.PluginInfo(); }
    }
}
