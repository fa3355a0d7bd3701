// Starts the mod as its hosts do: the BepInEx loader creates the plug-in on a game object, then
// the game registers its assets and runs the content pack providers that the mod registered.
// The art that is not here is stood in by blank objects of the names that the mod looks up.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Console = System.Console;

public static class GameHost
{
    /// <summary>Assets live under this inactive object, out of the scene, as prefabs do.</summary>
    public static readonly GameObject assets = Inactive();
    public static string pluginFolder => Path.GetDirectoryName(typeof(ESF.Plugin).Assembly.Location);

    static GameObject Inactive()
    {
        var holder = new GameObject("Assets");
        holder.SetActive(false);
        return holder;
    }

    public static GameObject Prefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.transform.SetParent(assets.transform, false);
        foreach (var type in components) prefab.AddComponent(type);
        return prefab;
    }

    public static GameObject Child(GameObject parent, string name, params Type[] components)
    {
        var child = Prefab(name, components);
        child.transform.SetParent(parent.transform, false);
        return child;
    }

    /// <summary>The loader's part: the plug-in is made on a game object, and its Awake runs.</summary>
    public static ESF.Plugin StartLoader() => new GameObject("BepInEx_Manager").AddComponent<ESF.Plugin>();

    /// <summary>The game's assets that the mod loads by address, and the mod's own bundle.</summary>
    public static void RegisterGameAssets()
    {
        Addressables.assets["RoR2/Base/UI/StandardCrosshair.prefab"] = Prefab("StandardCrosshair");
        Addressables.assets["RoR2/Base/Shaders/HGIntersectionCloudRemap.shader"] = new Shader { name = "HGIntersectionCloudRemap" };
        Addressables.assets["RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab"] = Prefab("OmniExplosionVFXQuick", typeof(EffectComponent));
        Addressables.assets["RoR2/Base/Common/VFX/Muzzleflash1.prefab"] = Prefab("Muzzleflash1");
        var tracer = Prefab("TracerCommandoDefault", typeof(LineRenderer));
        tracer.GetComponent<LineRenderer>().material = new Material((Shader)null) { name = "matTracer" };
        Addressables.assets["RoR2/Base/Commando/TracerCommandoDefault.prefab"] = tracer;
        var hitspark = Prefab("HitsparkBandit");
        var flash = Child(Child(hitspark, "Particles"), "HitFlash", typeof(ParticleSystem), typeof(ParticleSystemRenderer));
        flash.GetComponent<ParticleSystemRenderer>().material = new Material((Shader)null) { name = "matHitspark" };
        Addressables.assets["RoR2/Base/Bandit2/HitsparkBandit.prefab"] = hitspark;
        var shockwave = Prefab("BootShockwave");
        Child(shockwave, "Sphere", typeof(ParticleSystem));
        Addressables.assets["RoR2/Base/FallBoots/BootShockwave.prefab"] = shockwave;

        var esf = typeof(ESF.Plugin).Assembly;
        var pack = ScriptableObject.CreateInstance<SerializableContentPack>();
        pack.name = "ESF ContentPack";
        pack.bodyPrefabs = new[] { Prefab("ESFBody", typeof(CharacterBody)) };
        pack.entityStateConfigurations = new[] { new EntityStateConfiguration { name = "ESF.EntityStates.AirHammer", targetType = esf.GetType("ESF.EntityStates.AirHammer") } };
        var scythe = Prefab("TracerScythe", typeof(LineRenderer));
        pack.effectDefs = new[] { scythe };
        pack.projectilePrefabs = new[]
        {
            Prefab("VelocityBomb", typeof(UnityEngine.Networking.NetworkIdentity), typeof(ProjectileController), typeof(TeamFilter), typeof(Collider), esf.GetType("ESF.Components.VelocityBomb")),
            Prefab("Esf_HornetProjectile", typeof(UnityEngine.Networking.NetworkIdentity), typeof(ProjectileController), typeof(TeamFilter), typeof(ProjectileDamage), typeof(Rigidbody), esf.GetType("ESF.Components.HornetMissile")),
        };
        new AssetBundle(Path.Combine(pluginFolder, "Assets", "esfassets"), pack, new Material((Shader)null) { name = "matPhaseJump-Stubbed" }, new Sprite { name = "ESFIcon" });
    }

    /// <summary>The game's part: every provider's three steps, then the catalogs.</summary>
    public static void LoadContent() => ContentManager.LoadContentPacks();
}

public static class Program
{
    public static void Main()
    {
        Directory.CreateDirectory(Path.Combine(GameHost.pluginFolder, "Assets"));
        var plugin = GameHost.StartLoader();
        Console.WriteLine($"Config file: {plugin.Config.ConfigFilePath} ({plugin.Config.Count} entries)");
        foreach (var method in Harmony.GetAllPatchedMethods())
            Console.WriteLine($"Hooked: {method.DeclaringType.Name}.{method.Name}");

        GameHost.RegisterGameAssets();
        GameHost.LoadContent();
        var pack = ContentManager.allLoadedContentPacks.Single();
        var body = pack.bodyPrefabs.Find("ESFBody").GetComponent<CharacterBody>();
        Console.WriteLine($"Content pack: {pack.identifier}, body {body.name} (index {body.bodyIndex}), crosshair {body._defaultCrosshairPrefab.name}");
        Console.WriteLine("Effect defs: " + string.Join(", ", pack.effectDefs.Select(e => e.name)));
        foreach (var error in Debug.messages.Where(m => m.StartsWith("[Error")))
            Console.WriteLine("Logged: " + error);
    }
}
