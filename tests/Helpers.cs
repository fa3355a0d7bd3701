// Test helpers: the mod started once as its hosts start it, and ESF bodies built as the game
// spawns them.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using ESF;
using ESF.Components;
using RiskOfOptions.Components.Options;
using RoR2;
using RoR2.Skills;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using UnityEngine.UI;
using Lanrania;
using Xunit;
using static GameHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Holds the shared test setup. The static constructor runs once per test process, and each test
/// class calls Start from its constructor. With test parallelization disabled, every test runs one
/// after another against the same plugin, config file and Run object.
/// </summary>
static class Mod
{
    /// <summary>
    /// The one plugin instance the loader returned. Clear spares its GameObject so it survives from
    /// test to test.
    /// </summary>
    public static readonly Plugin plugin;
    /// <summary>The config file as the start left it on disk.</summary>
    public static readonly string configAtStart;

    /// <summary>The loader (with Risk of Options listed) and the game, once for all tests.</summary>
    static Mod()
    {
        // A new GUID gives each process its own empty temporary config folder. The file written
        // below is therefore the only config that exists before start.
        Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "esf-tests-" + Guid.NewGuid().ToString("N"));
        // pluginFolder comes from GameHost. Its Assets folder has to exist before
        // RegisterOptionsWindow registers the window bundle under it.
        Directory.CreateDirectory(Path.Combine(pluginFolder, "Assets"));
        Directory.CreateDirectory(Paths.ConfigPath);
        // Puts a value on disk before start. StartTests checks configAtStart and the phase-jump
        // field to confirm that start keeps this 15 instead of replacing it with a default.
        File.WriteAllText(Path.Combine(Paths.ConfigPath, "lanrania.ESF.cfg"), "[phasejump]\nmaxdistance = 15\n");
        // Listing Risk of Options in the Chainloader table makes the mod register its options.
        // OptionRules removes this entry to test the other branch, then puts it back.
        Chainloader.PluginInfos["com.rune580.riskofoptions"] = new PluginInfo();
        // The options window prefab and bundle are in place before the loader starts, so options
        // built during start can find the window.
        RegisterOptionsWindow();
        plugin = StartLoader();
        // Read immediately after start, before any test rewrites the file, so tests see exactly
        // what start left on disk.
        configAtStart = File.ReadAllText(plugin.Config.ConfigFilePath);
        // Game assets are registered before content loads. GameLoadsContentPack checks that the
        // pack refers to these same asset objects.
        RegisterGameAssets();
        LoadContent();
        // This Run lives for the whole process. Clear spares it, so Run.instance stays valid in
        // every test.
        new GameObject("Run").AddComponent<Run>();
    }

    /// <summary>
    /// Test constructors call this, so each test begins from a cleared scene.
    /// </summary>
    public static void Start() => Clear();

    /// <summary>Destroys what earlier tests left in the scene.</summary>
    public static void Clear()
    {
        // Only root transforms are destroyed, and their children go with them. The plugin and Run
        // roots are left out so the static setup survives.
        foreach (var root in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && t.gameObject != plugin.gameObject && t.gameObject != Run.instance.gameObject))
            UnityEngine.Object.Destroy(root.gameObject);
        // Sets both flags back to true, so each test starts as server and client at once whatever
        // the previous test changed.
        NetworkServer.active = NetworkClient.active = true;
        Input.held.Clear();
    }

    /// <summary>
    /// Looks up a public or non-public instance field on the runtime type by reflection. A wrong
    /// name makes GetField return null, which throws on GetValue. A wrong T throws on the cast.
    /// </summary>
    public static T Field<T>(object target, string name)
        => (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    /// <summary>
    /// Uses the same lookup as Field. SetValue throws if the value does not fit the field's type.
    /// </summary>
    public static void Set(object target, string name, object value)
        => target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    static void RegisterOptionsWindow()
    {
        // Choice 0 carries the sprite named "off" and choice 1 the sprite named "on". ControlRules
        // reads these names to follow the toggle's state.
        var bools = Prefab("SettingsEntryButton, Bool", typeof(CarouselController));
        bools.GetComponent<CarouselController>().choices = new[] { new CarouselController.Choice { customSprite = new Sprite { name = "off" } }, new CarouselController.Choice { customSprite = new Sprite { name = "on" } } };
        Addressables.assets["RoR2/Base/UI/SettingsEntryButton, Bool.prefab"] = bools;
        var window = Prefab("TextHud Screen", typeof(ChildLocator), typeof(RooEscapeRouter));
        // These names become the ChildLocator keys that OptionsTests looks rows and buttons up by.
        // PositionX and PositionY are plain children. Size is a RectTransform child.
        var pairs = new[] { "PositionDot", "PositionRect", "Size", "ToggleParent", "ToggleText" }.Select(n => Child(window, n, typeof(RectTransform)))
            .Concat(new[] { "Apply", "Cancel", "Default", "Toggle" }.Select(n => Child(window, n, typeof(HGButton))))
            .Append(Child(window, "ToggleBox", typeof(Image))).Append(Child(window, "PositionX")).Append(Child(window, "PositionY")).ToList();
        // Each numeric row gets a Slider child and an input field child. Tests reach them with
        // GetComponentInChildren on the row.
        foreach (var row in new[] { "PositionX", "PositionY", "Size" })
        {
            var parent = pairs.First(p => p.name == row);
            Child(parent, "Slider", typeof(Slider));
            Child(parent, "Input", typeof(TMP_InputField));
        }
        window.GetComponent<ChildLocator>().transformPairs = pairs.Select(p => new ChildLocator.NameTransformPair { name = p.name, transform = p.transform }).ToArray();
        // Registers the window under Assets/lanrania. OptionRules later loads it back from that
        // path with LoadFromFile.
        new AssetBundle(Path.Combine(pluginFolder, "Assets", "lanrania"), window);
    }

    /// <summary>The game's HUD, targeting the given body.</summary>
    public static HUD Hud(GameObject target)
    {
        var go = new GameObject("HUD");
        // Adding components to an inactive object delays their Awake until SetActive(true). The
        // HUD therefore wakes only after its main panel and CrosshairExtras locator entry exist.
        go.SetActive(false);
        var hud = go.AddComponent<HUD>();
        hud.mainUIPanel = new GameObject("MainPanel");
        // With anchorMin left at its zero default, anchors from zero to one make the panel fill
        // its parent.
        hud.mainUIPanel.AddComponent<RectTransform>().anchorMax = Vector2.one;
        hud.mainUIPanel.transform.SetParent(go.transform);
        go.AddComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "CrosshairExtras", transform = hud.mainUIPanel.transform } };
        go.SetActive(true);
        hud.targetBodyObject = target;
        return hud;
    }

    /// <summary>
    /// Reads the private objhud field. The `go &amp;&amp;` test uses Unity's bool operator, so a
    /// destroyed object also gives null, not only a null reference. Text passes that null on.
    /// </summary>
    public static TMPro.TextMeshProUGUI TextMesh(TextHud textHud) => Field<GameObject>(textHud, "objhud") is GameObject go && go ? go.GetComponent<TMPro.TextMeshProUGUI>() : null;
    public static string Text(TextHud textHud) => TextMesh(textHud)?.text;

    /// <summary>What the bundle's state configuration gives the state's fields.</summary>
    public static void Configure(Type state, params (string field, object value)[] fields)
        => EntityStateCatalog.configurations.Add(new EntityStateConfiguration
        {
            targetType = state,
            serializedFieldsCollection = new() { serializedFields = fields.Select(f => new SerializedField { fieldName = f.field, fieldValue = f.value is UnityEngine.Object o ? new SerializedValue { objectValue = o } : new SerializedValue { stringValue = Convert.ToString(f.value, System.Globalization.CultureInfo.InvariantCulture) } }).ToArray() },
        });

    /// <summary>
    /// Fuel-driven skill with test defaults: 4 recharge, 1 stock, cost 1, threshold 1 and no
    /// activation state unless one is given. requiredStock and stockToConsume are fixed at zero.
    /// </summary>
    public static FuelSkillDef FuelSkill(FuelSkillDef.FuelProviderType type, float recharge = 4f, int stock = 1, float cost = 1f, float threshold = 1f, Type state = null)
        => new() { fuelType = type, baseRechargeInterval = recharge, baseMaxStock = stock, activationCost = cost, thresholdMult = threshold, requiredStock = 0, stockToConsume = 0, activationState = state };

    /// <summary>
    /// Built on the first Body call and reused by every later test, so any change made to it
    /// carries over.
    /// </summary>
    static GameObject bodyPrefab;

    /// <summary>The ESF body prefab as the bundle holds it: controller, motor, input, fuel, a body
    /// state machine that starts in the spawn state, four skill slots on a weapon state machine,
    /// and a model with its skin.</summary>
    static GameObject BodyPrefab()
    {
        var go = Prefab("ESFBody", typeof(NetworkIdentity), typeof(CharacterBody), typeof(HealthComponent), typeof(TeamComponent), typeof(Collider),
            typeof(SfxLocator), typeof(CameraTargetParams), typeof(CharacterNetworkTransform));
        var body = go.GetComponent<CharacterBody>();
        body.bodyIndex = Plugin.bodyIndex;
        go.GetComponent<TeamComponent>().teamIndex = TeamIndex.Player;
        // The body machine is added first and starts in SpawnState. The second machine is the one
        // all four skill slots use.
        go.AddComponent<EntityStateMachine>().initialStateType = typeof(ESF.EntityStates.SpawnState);
        var machine = go.AddComponent<EntityStateMachine>();
        // GetComponents returns these slots in the order they were added, and Body fills them in
        // that order.
        foreach (var slot in Enumerable.Range(0, 4).Select(_ => go.AddComponent<GenericSkill>()))
            slot.stateMachine = machine;
        var model = Child(go, "Model", typeof(CharacterModel), typeof(HurtBoxGroup), typeof(ChildLocator));
        var main = Child(model, "MainHurtBox", typeof(HurtBox), typeof(Collider)).GetComponent<HurtBox>();
        var group = model.GetComponent<HurtBoxGroup>();
        // The main hurtbox is listed first and is also set as mainHurtBox. The skin brings its own
        // separate group of Wing and Tail.
        group.hurtBoxes = new[] { main, Child(model, "OldHurtBox", typeof(HurtBox)).GetComponent<HurtBox>() };
        group.mainHurtBox = main;
        main.healthComponent = go.GetComponent<HealthComponent>();
        var muzzle = Child(model, "Muzzle");
        var bay = Child(model, "BombBay");
        // The BombBay sits one unit below the model's origin.
        bay.transform.localPosition = new Vector3(0, -1, 0);
        model.GetComponent<ChildLocator>().transformPairs = new[] { ("Muzzle", muzzle), ("BombBay", bay) }
            .Select(p => new ChildLocator.NameTransformPair { name = p.Item1, transform = p.Item2.transform }).ToArray();
        go.AddComponent<ModelLocator>().modelTransform = model.transform;
        var controller = go.AddComponent<ESFController>();
        var fuel = go.AddComponent<ESFFuel>();
        var overlay = Prefab("FuelBar", typeof(RectTransform), typeof(ChildLocator));
        overlay.GetComponent<ChildLocator>().transformPairs = new[] { new ChildLocator.NameTransformPair { name = "Front", transform = Child(overlay, "Front", typeof(Image)).transform } };
        // The fuel overlay and bar fields are private, so they are set by reflection: a 100 by 10
        // bar, green when active and red when inactive.
        Set(fuel, "overlayPrefab", overlay);
        Set(fuel, "barWidth", 100f);
        Set(fuel, "barHeight", 10f);
        Set(fuel, "barActiveColor", new Color(0, 1, 0));
        Set(fuel, "barInactiveColor", new Color(1, 0, 0));

        var hurtboxes = Prefab("SkinHurtBoxes", typeof(HurtBoxGroup));
        hurtboxes.GetComponent<HurtBoxGroup>().hurtBoxes = new[] { "Wing", "Tail" }.Select(n => Child(hurtboxes, n, typeof(HurtBox), typeof(Collider)).GetComponent<HurtBox>()).ToArray();
        var surface = Prefab("Surface", typeof(MeshCollider));
        surface.GetComponent<MeshCollider>().sharedMesh = new Mesh { name = "hull" };
        // ESFSkinParams is a private nested type, so it is created by reflection. GetField without
        // flags finds only public instance fields, so every field set below must be public.
        var skinType = typeof(ESFController).GetNestedType("ESFSkinParams", BindingFlags.NonPublic);
        var skin = Activator.CreateInstance(skinType);
        foreach (var (field, value) in new (string, object)[] {
            ("leftThrusters", new[] { Child(model, "ThrusterL").transform }), ("rightThrusters", new[] { Child(model, "ThrusterR").transform }),
            ("surface", surface), ("hurtboxGroup", hurtboxes), ("muzzleName", "Muzzle"), ("deathSound", "esf_death"),
            ("boostSound", "esf_boost"), ("boostSoundStop", "esf_boost_stop") })
            skinType.GetField(field).SetValue(skin, value);
        // Array.CreateInstance gives an array whose element type is ESFSkinParams. An object[]
        // would not be assignable to skinParams.
        var skins = Array.CreateInstance(skinType, 1);
        skins.SetValue(skin, 0);
        Set(controller, "skinParams", skins);
        controller.firstPersonPivot = Child(go, "FirstPersonPivot").transform;
        controller.thirdPersonPivot = Child(go, "ThirdPersonPivot").transform;
        var rigidbody = go.GetComponent<Rigidbody>();
        rigidbody.mass = 100f;
        // Mass and inertia are fixed so that motion in tests does not depend on collider shape.
        rigidbody.inertiaTensor = new Vector3(100f, 100f, 100f);
        return go;
    }

    /// <summary>An ESF body spawned from the prefab as the game spawns it, with its own master
    /// (a player's, or an AI's) and the given skills in its slots.</summary>
    public static ESFController Body(bool player = true, params SkillDef[] skills)
    {
        var master = new GameObject("Master");
        master.AddComponent<CharacterMaster>();
        master.AddComponent<Inventory>();
        // Only a player body's master gets a PlayerCharacterMasterController. An AI body's master
        // has just CharacterMaster and Inventory.
        if (player) master.AddComponent<PlayerCharacterMasterController>();
        // `??=` builds the prefab on first use only. Every body is a clone of that shared prefab.
        var go = UnityEngine.Object.Instantiate(bodyPrefab ??= BodyPrefab());
        go.GetComponent<CharacterBody>().master = master.GetComponent<CharacterMaster>();
        var slots = go.GetComponents<GenericSkill>();
        // Skills fill slots in order. Body(true, fuel, plain) sets slots 0 and 1 and leaves 2 and
        // 3 without a def. More than four skills throw IndexOutOfRangeException.
        for (int i = 0; i < skills.Length; i++)
            slots[i].skillDef = skills[i];
        return go.GetComponent<ESFController>();
    }
}
