/*
 * Plugin entry point. Awake sets up utilities, configuration, hooks, content and language
 * registration, then loads a burst-compiled companion library. The ESF body index is filled in
 * only once the body catalog becomes available, so bodyIndex holds its default value until then.
 */
using BepInEx;
using ESF.Components;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using RoR2.ContentManagement;
using System.Reflection;
using Unity.Burst;
using Lanrania;

namespace ESF
{
    [BepInDependency("com.rune580.riskofoptions", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(ModGuid, "ESF", Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string ModGuid = "lanrania.ESF";
        public const string Version = "1.3.0";

        public static BodyIndex bodyIndex { get; private set; }

        private void Awake()
        {
            Utilities.Awake(this);
            BodyCatalog.availability.CallWhenAvailable(SetBodyIndex);
            ESF.Config.DoConfig(this.Config);

            HookAttribute.ScanAndApply(typeof(Hooks));

            ContentManager.collectContentPackProviders += CollectContentPack;

            Language.collectLanguageRootFolders += CollectLanguageFolder;
            LoadBurst();
        }

        void LoadBurst()
        {
            var path = Assembly.GetExecutingAssembly().Location;
            // Inserts the suffix before the last four characters, the file extension: a path
            // ending in ESF.dll becomes one ending in ESF.Bursted.dll.
            path = path.Insert(path.Length - 4, ".Bursted");
            if (!File.Exists(path))
            {
                Lanrania.log.error("Missing " + Path.GetFileName(path));
                return;
            }
            // A missing or unloadable library is only logged, and startup continues without it.
            if (!BurstRuntime.LoadAdditionalLibrary(path))
            {
                Lanrania.log.error("Failed to load bursted assembly");
            }
        }
        static void CollectContentPack(ContentManager.AddContentPackProviderDelegate addContentPackProvider)
       => addContentPackProvider(new Content());

        void CollectLanguageFolder(List<string> list)
        {
            list.Add(Path.Combine(Path.GetDirectoryName(Info.Location), "Language"));
        }
        static void SetBodyIndex()
        {
            Plugin.bodyIndex = BodyCatalog.FindBodyIndex("ESFBody");
        }
        /// <summary>
        /// Failing the roll adds BleedOnHit to the mask, marking that proc as already in the chain
        /// so a hit carrying it won't bleed; passing the roll leaves the mask empty. With a chance
        /// of 30, about 30 percent of masks come back empty.
        /// </summary>
        internal static ProcChainMask RollBleedMask(float bleedChance, CharacterMaster master)
        {
            ProcChainMask mask = new ProcChainMask();
            if (!Util.CheckRoll(bleedChance, master))
            {
                mask.AddProc(ProcType.BleedOnHit);
            }

            return mask;
        }
    }
}
