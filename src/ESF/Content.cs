/*
 * Supplies the mod's content pack to the game's content manager. Static loading opens the asset
 * bundle in the Assets folder beside the assembly and builds the content pack from its serialized
 * pack. It then starts the soundbank load and runs the Do routines in order, which patch bundled
 * prefabs and entity state configurations with assets from the game's addressables and add newly
 * made effects to the pack. Those routines depend on assetBundle and contentPack being set first.
 * GenerateContentPackAsync later copies the finished pack into the game's output.
 */
using RoR2.ContentManagement;
using System.Collections;
using UnityEngine;
using System.Reflection;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using RoR2;
using System.IO;
using RoR2.CharacterAI;
using RoR2.Skills;
using RoR2.Projectile;
using Lanrania;
using ESF.EntityStates;
using ESF.Components;

namespace ESF
{
    internal class Content : IContentPackProvider
    {
        /// <summary>
        /// Kept after loading, so later routines can still read assets such as the options icon
        /// from it.
        /// </summary>
        static AssetBundle assetBundle;
        internal static ContentPack contentPack;

        public string identifier => "lanrania.ESF";
        /// <summary>
        /// Resolved next to the executing assembly, so the mod's assets are found wherever its
        /// folder is installed.
        /// </summary>
        static string directory => Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Assets");

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            AssetBundleCreateRequest assetBundleRequest = AssetBundle.LoadFromFileAsync(Path.Combine(directory, "esfassets"));

            // WaitForOperation reports progress each frame until the bundle has finished opening.
            yield return WaitForOperation(assetBundleRequest, args);

            assetBundle = assetBundleRequest.assetBundle;
            AssetBundleRequest serializableContentPack = assetBundle.LoadAssetAsync<SerializableContentPack>("ESF ContentPack");

            yield return WaitForOperation(serializableContentPack, args);

            // Every routine after this looks up prefabs and definitions by name in contentPack, so
            // the pack must be built first.
            contentPack = ((SerializableContentPack)serializableContentPack.asset).CreateContentPack();

            // This call is not awaited: the bank loads in the background, and only failures are
            // logged from its callback.
            LoadSoundbankAsync();

            yield return DoBody();
            yield return DoNoseguns();
            yield return DoVelocityBomb();
            yield return DoHornetMissile();
            if (RiskofOptions.enabled)
                yield return DoRiskOfOptions();
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack.Copy(contentPack, args.output);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            yield break;
        }

        static void LoadSoundbankAsync()
        {
            // The base path lets the sound engine find the bank file in the Assets directory; if
            // adding it fails, the bank load is skipped and the error is logged.
            var basepath = AkSoundEngine.AddBasePath(directory);

            if (basepath == AKRESULT.AK_Success)
            {
                AkBankManager.LoadBankAsync("ESFSoundbank.bnk", (id, ptr, akResult, cookie) =>
                {
                    if (akResult != AKRESULT.AK_Success)
                        Lanrania.log.error($"Error loading bank: {"ESFSoundbank.bnk"}, Error code: {akResult}");
                });
            }
            else
                Lanrania.log.error($"Error adding base path: {directory}, Error code: {basepath}");
        }

        static IEnumerator DoBody()
        {
            // All three loads start before the first wait, so they proceed side by side and are
            // then awaited one after another.
            AsyncOperationHandle<GameObject> crosshair = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/StandardCrosshair.prefab");
            AsyncOperationHandle<Shader> cloudshader = Addressables.LoadAssetAsync<Shader>("RoR2/Base/Shaders/HGIntersectionCloudRemap.shader");
            AssetBundleRequest matphase = assetBundle.LoadAssetAsync<Material>("matPhaseJump-Stubbed");

            yield return crosshair;
            yield return cloudshader;
            yield return matphase;

            // The bundled body gets the game's standard crosshair as its default.
            contentPack.bodyPrefabs.Find("ESFBody").GetComponent<CharacterBody>()._defaultCrosshairPrefab = crosshair.Result;

            ((Material)matphase.asset).shader = cloudshader.Result;
        }

        static IEnumerator DoNoseguns()
        {
            AsyncOperationHandle<GameObject> explosion = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");
            AsyncOperationHandle<GameObject> muzzle = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/Muzzleflash1.prefab");
            AsyncOperationHandle<GameObject> tracer = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Commando/TracerCommandoDefault.prefab");
            AsyncOperationHandle<GameObject> hiteffect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Bandit2/HitsparkBandit.prefab");

            yield return explosion;
            yield return muzzle;
            yield return tracer;
            yield return hiteffect;

            // The game's explosion is used directly here, while AirHammer gets a separate prefab
            // from CreatePrefab before its sound is changed.
            Banshee.blastEffectPrefab = explosion.Result;

            Banshee.tracerPrefab = Utilities.CreatePrefab(tracer.Result, "ESF Tracer");
            Banshee.tracerPrefab.AddComponent<VFXAttributes>().vfxPriority = VFXAttributes.VFXPriority.Medium;

            EntityStateConfiguration airhammer = contentPack.entityStateConfigurations.Find("ESF.EntityStates.AirHammer");

            // nameof ties the field names written into the state configuration to the AirHammer
            // members, so renaming a member updates the lookup as well.
            Utilities.ModifyStateConfig(airhammer, nameof(ESF.EntityStates.AirHammer.muzzleFlashPrefab), muzzle.Result);
            Utilities.ModifyStateConfig(airhammer, nameof(ESF.EntityStates.AirHammer.tracerEffectPrefab), Banshee.tracerPrefab);

            AirHammer.blastEffectPrefab = Utilities.CreatePrefab(explosion.Result, "AirHammerExplosion");
            AirHammer.blastEffectPrefab.GetComponent<EffectComponent>().soundName = "lanrania_esf_airhammer_explosion";

            ScytheLaserFire.hitEffectPrefab = Utilities.CreatePrefab(hiteffect.Result, "Saron HitEffect");

            ParticleSystemRenderer renderer = ScytheLaserFire.hitEffectPrefab.transform.Find("Particles/HitFlash").GetComponent<ParticleSystemRenderer>();
            ParticleSystem.ColorOverLifetimeModule module = renderer.GetComponent<ParticleSystem>().colorOverLifetime;
            module.color = new(new Color32(161, 0, 143, 255), new Color32(114, 0, 200, 255));
            // A copy is assigned before the float edits, so they land on this hit effect's own
            // material and not on the one it was built from.
            renderer.material = new(renderer.material);
            renderer.material.SetFloat("_Boost", 1);
            renderer.material.SetFloat("_AlphaBoost", 1);

            // TracerScythe already comes from the bundle's effect defs, so it isn't added again
            // below.
            ScytheLaserFire.tracerPrefab = contentPack.effectDefs.Find("TracerScythe").prefab;

            // The line material is a copy of the Commando tracer's, and the remap keyword is
            // enabled on the copy only.
            Material tracerMaterial = new(tracer.Result.GetComponent<LineRenderer>().material);
            ScytheLaserFire.tracerPrefab.GetComponent<LineRenderer>().material = tracerMaterial;
            tracerMaterial.EnableKeyword("_DisableRemapOn");

            // Effects made in this routine are registered here alongside the bundle's own effect
            // defs.
            contentPack.effectDefs.Add(new EffectDef[]
            {
                new EffectDef(Banshee.tracerPrefab),
                new EffectDef(AirHammer.blastEffectPrefab),
                new EffectDef(ScytheLaserFire.hitEffectPrefab)
            });
        }

        static IEnumerator DoVelocityBomb()
        {
            AsyncOperationHandle<GameObject> effect = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/FallBoots/BootShockwave.prefab");

            yield return effect;

            GameObject velocity_bomb_shockwave = Utilities.CreatePrefab(effect.Result, "VelocityBombShockwave");
            ParticleSystem.SizeOverLifetimeModule sizeOverLifetime = velocity_bomb_shockwave.transform.Find("Sphere").GetComponent<ParticleSystem>().sizeOverLifetime;
            ParticleSystem.MinMaxCurve size = sizeOverLifetime.size;
            // The keys take the sphere from size 0 to full size within 0.006 of its lifetime, an
            // almost instant burst. The curve and the module value are then written back so the
            // change takes effect.
            size.curve.keys = new Keyframe[] { new(0, 0), new(0.006f, 1) };
            sizeOverLifetime.size = size;

            contentPack.projectilePrefabs.Find("VelocityBomb").GetComponent<ProjectileExplosion>().explosionEffect = velocity_bomb_shockwave;
            contentPack.effectDefs.Add(new EffectDef[] { new EffectDef(velocity_bomb_shockwave) });
        }

        static IEnumerator DoHornetMissile()
        {
            AsyncOperationHandle<GameObject> explosion = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/Common/VFX/OmniExplosionVFXQuick.prefab");

            yield return explosion;

            // The projectile is looked up by name in the bundled pack, and its explosion effect is
            // replaced with a renamed prefab that carries its own sound.
            HornetMissile hornet = contentPack.projectilePrefabs.Find("Esf_HornetProjectile").GetComponent<HornetMissile>();
            hornet.explosion_effect = Utilities.CreatePrefab(explosion.Result, "HornetExplosion");
            hornet.explosion_effect.GetComponent<EffectComponent>().soundName = "lanrania_esf_explo_blast_small";

            contentPack.effectDefs.Add(new EffectDef[] { new EffectDef(hornet.explosion_effect) });
        }

        static IEnumerator DoRiskOfOptions()
        {
            AssetBundleRequest sprite = assetBundle.LoadAssetAsync<Sprite>("ESFIcon");
            yield return sprite;
            // The as cast yields null if the loaded asset isn't a Sprite.
            RiskofOptions.SetSprite(sprite.asset as Sprite);
        }

        /// <summary>
        /// Polls the Unity operation once per frame, passes its progress to the loader, and ends
        /// when it reports done.
        /// </summary>
        internal static IEnumerator WaitForOperation(UnityEngine.AsyncOperation request, LoadStaticContentAsyncArgs args)
        {
            while (!request.isDone)
            {
                args.ReportProgress(request.progress);
                yield return null;
            }
        }
    }
}
