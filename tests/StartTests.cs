/*
 * Checks what the plugin's single start and the content load left behind: config sections and the
 * preserved seeded value, Harmony patches, the language folder, the body catalog entry, option
 * buttons, and copies of game assets with their tweaks. Further tests cover the config-reload
 * console command and the errors logged when files are missing or bad. All tests read the plugin
 * that Mod's static constructor started instead of starting a new one.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using ESF;
using ESF.Components;
using ESF.EntityStates;
using HarmonyLib;
using Lanrania;
using RiskOfOptions;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;

public class StartTests
{
    public StartTests() => Mod.Start();

    [Fact]
    public void LoaderRunsAwake()
    {
        var config = Mod.plugin.Config;
        Assert.Contains("Version = 1", File.ReadAllText(config.ConfigFilePath));
        Assert.Contains("[ESF Text]", File.ReadAllText(config.ConfigFilePath));
        Assert.Contains("[Out of Bounds]", File.ReadAllText(config.ConfigFilePath));
        // The 15 seeded before start is still on disk and has reached the phase-jump setting.
        Assert.Contains("maxdistance = 15", Mod.configAtStart);
        Assert.Equal(15f, (float)(ConfigVar<float>)typeof(EsfPhaseJump).GetField("maxDistance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null));
        // GetPatchInfo returns null for methods that have no Harmony patch.
        Assert.NotNull(Harmony.GetPatchInfo(typeof(MapZone).GetMethod(nameof(MapZone.TeleportBody))));
        Assert.NotNull(Harmony.GetPatchInfo(typeof(GenericSkill).GetMethod(nameof(GenericSkill.CanApplyAmmoPack))));
        Assert.Contains(Path.Combine(GameHost.pluginFolder, "Language"), Language.GetLanguageRootFolders());
        Assert.Equal(BodyCatalog.FindBodyIndex("ESFBody"), Plugin.bodyIndex);
        Assert.NotEqual(BodyIndex.None, Plugin.bodyIndex);
        // The plugin folder holds no bursted library, so start logs that it is missing.
        Assert.Contains(Debug.messages, m => m.EndsWith("Missing ESF.Bursted.dll"));
        var options = ModSettingsManager.options.Select(o => o.name).ToList();
        Assert.Contains("ESF Text text", options);
        Assert.Contains("Out of Bounds text", options);
    }

    [Fact]
    public void GameLoadsContentPack()
    {
        var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == "lanrania.ESF");
        var crosshair = (GameObject)Addressables.assets["RoR2/Base/UI/StandardCrosshair.prefab"];
        // The body prefab's default crosshair is the game's own asset object, not a copy.
        Assert.Same(crosshair, pack.bodyPrefabs.Find("ESFBody").GetComponent<CharacterBody>()._defaultCrosshairPrefab);
        Assert.Equal("ESF Tracer", Banshee.tracerPrefab.name);
        // The mod's tracer has VFXAttributes while the game tracer it is built from has none, so
        // the change was made on a copy.
        Assert.Equal(VFXAttributes.VFXPriority.Medium, Banshee.tracerPrefab.GetComponent<VFXAttributes>().vfxPriority);
        var tracer = (GameObject)Addressables.assets["RoR2/Base/Commando/TracerCommandoDefault.prefab"];
        Assert.Null(tracer.GetComponent<VFXAttributes>());
        var explosion = (GameObject)Addressables.assets["RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab"];
        Assert.Same(explosion, Banshee.blastEffectPrefab);
        // Banshee uses the game explosion unchanged, without a sound. AirHammer's blast carries
        // its own sound, so it must be a separate copy.
        Assert.Null(explosion.GetComponent<EffectComponent>().soundName);
        Assert.Equal("lanrania_esf_airhammer_explosion", AirHammer.blastEffectPrefab.GetComponent<EffectComponent>().soundName);
        var fields = pack.entityStateConfigurations.Find("ESF.EntityStates.AirHammer").serializedFieldsCollection.serializedFields;
        Assert.Same(Addressables.assets["RoR2/Base/Common/VFX/Muzzleflash1.prefab"], fields.Single(f => f.fieldName == "muzzleFlashPrefab").fieldValue.objectValue);
        Assert.Same(Banshee.tracerPrefab, fields.Single(f => f.fieldName == "tracerEffectPrefab").fieldValue.objectValue);

        var flash = ScytheLaserFire.hitEffectPrefab.transform.Find("Particles/HitFlash");
        var gradient = flash.GetComponent<ParticleSystem>().colorOverLifetime.color;
        Assert.Equal(new Color(161 / 255f, 0, 143 / 255f, 1), gradient.colorMin);
        Assert.Equal(new Color(114 / 255f, 0, 200 / 255f, 1), gradient.colorMax);
        Assert.Equal(1, flash.GetComponent<ParticleSystemRenderer>().material.floats["_Boost"]);
        var hitspark = (GameObject)Addressables.assets["RoR2/Base/Bandit2/HitsparkBandit.prefab"];
        // The game hitspark's material has no floats set, so the _Boost value is set only on the
        // laser hit effect's copy.
        Assert.Empty(hitspark.transform.Find("Particles/HitFlash").GetComponent<ParticleSystemRenderer>().material.floats);
        Assert.Contains("_DisableRemapOn", ScytheLaserFire.tracerPrefab.GetComponent<LineRenderer>().material.keywords);

        var shockwave = pack.projectilePrefabs.Find("VelocityBomb").GetComponent<ProjectileExplosion>().explosionEffect;
        Assert.Equal("VelocityBombShockwave", shockwave.name);
        Assert.Equal(0.006f, shockwave.transform.Find("Sphere").GetComponent<ParticleSystem>().sizeOverLifetime.size.curve.keys[1].time);
        Assert.Equal("lanrania_esf_explo_blast_small", pack.projectilePrefabs.Find("Esf_HornetProjectile").GetComponent<HornetMissile>().explosion_effect.GetComponent<EffectComponent>().soundName);
        // The pack lists exactly these six effects, in this order.
        Assert.Equal(new[] { "TracerScythe", "ESF Tracer", "AirHammerExplosion", "Saron HitEffect", "VelocityBombShockwave", "HornetExplosion" }, pack.effectDefs.Select(e => e.name));
        var phase = AssetBundle.LoadFromFile(Path.Combine(GameHost.pluginFolder, "Assets", "esfassets")).LoadAsset<Material>("matPhaseJump-Stubbed");
        // The stubbed material's shader is swapped for the game's addressable shader while content
        // loads.
        Assert.Same(Addressables.assets["RoR2/Base/Shaders/HGIntersectionCloudRemap.shader"], phase.shader);
        Assert.Equal("ESFIcon", ModSettingsManager.icon.name);
    }

    [Fact]
    public void ReloadConfigCommandTakesNewValues()
    {
        var maxForward = (ConfigVar<float>)typeof(ESFMotor).GetField("maxForward", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        string path = Mod.plugin.Config.ConfigFilePath;
        string original = File.ReadAllText(path);
        // maxForward is set to 200. The second pattern uses [^\[]* so the match cannot reach past
        // the ESF Text section into the next header.
        string text = Regex.Replace(original, @"maxForward = .*", "maxForward = 200");
        File.WriteAllText(path, Regex.Replace(text, @"(\[ESF Text\][^\[]*Position = ).*", "${1}123, 45"));
        try
        {
            RoR2.Console.instance.SubmitCmd("esf_reloadconfig");

            Assert.Equal(200f, (float)maxForward);
            Assert.Equal(new Vector2(123, 45), ESFController.textHud.position);
            Assert.Equal("Reloaded ESF config", Debug.messages.Last());
        }
        finally
        {
            // Restores the file and reloads it so later tests see the original values.
            File.WriteAllText(path, original);
            Mod.plugin.Config.Reload();
        }
    }

    [Fact]
    public void ErrorPathsAreLogged()
    {
        string bursted = Path.Combine(GameHost.pluginFolder, "ESF.Bursted.dll");
        // A file of text under the library's name makes LoadBurst fail and log the failure.
        File.WriteAllText(bursted, "not a library");
        try
        {
            typeof(Plugin).GetMethod("LoadBurst", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Mod.plugin, null);
            Assert.EndsWith("Failed to load bursted assembly", Debug.messages.Last());
        }
        finally { File.Delete(bursted); }

        var args = new LoadStaticContentAsyncArgs();
        ContentManager.Run(new Content().LoadStaticContentAsync(args));
        Assert.Contains(Debug.messages, m => m.EndsWith("Error loading bank: ESFSoundbank.bnk, Error code: AK_FileNotFound"));
        // Deleting the Assets folder makes the content load log a base-path error. The finally
        // block recreates the folder, but it stays empty.
        Directory.Delete(Path.Combine(GameHost.pluginFolder, "Assets"), true);
        try
        {
            ContentManager.Run(new Content().LoadStaticContentAsync(args));
            Assert.Contains(Debug.messages, m => m.Contains("Error adding base path"));
        }
        finally { Directory.CreateDirectory(Path.Combine(GameHost.pluginFolder, "Assets")); }
    }
}
