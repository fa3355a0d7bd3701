/*
 * Adds a Risk of Options button that opens the position editor window, and holds the config
 * entries and preview geometry that window reads. Every constructor passes into the private one,
 * which registers the button and makes sure the window prefab is loaded. Each button press
 * instantiates that prefab and hands this object to Vector2ScreenBehaviour. The prefab is static,
 * so it is loaded once from the asset bundle and shared.
 */
#nullable enable
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using RiskOfOptions;
using RiskOfOptions.Options;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Events;
using TMPro;

namespace Lanrania.RoO
{
    internal class Vector2ScreenOption
    {
        private static GameObject prefab = null!;


        internal readonly ConfigEntry<Vector2> positionEntry;
        internal readonly ConfigEntry<bool>? toggleEntry;
        internal readonly ConfigEntry<int>? fontSizeEntry;
        internal readonly ConfigEntry<float>? scaleEntry;
        internal readonly DotInfo dotInfo;
        /// <summary>
        /// Does one of three jobs, depending on which entries are given. It is the side of a fixed
        /// dot when there is no size entry, the top of the scale slider with a scale entry, or the
        /// top of the font-size slider with a font-size entry.
        /// </summary>
        internal readonly float maxScale;

        internal Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, DotInfo dotInfo, float dotSize = 16f)
            : this(positionEntry, positionEntry.Definition.Key, positionEntry.Definition.Section, dotInfo, null, null, null, dotSize) { }
        internal Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, string name, string category, DotInfo dotInfo, float dotSize = 16f)
            : this(positionEntry, name, category, dotInfo, null, null, null, dotSize) { }
        
        internal Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, DotInfo dotInfo, ConfigEntry<float> scaleEntry, float maxScale = 3f)
            : this(positionEntry, positionEntry.Definition.Key, positionEntry.Definition.Section, dotInfo, null, null, scaleEntry, maxScale) { }
        internal Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, string name, string category, DotInfo dotInfo, ConfigEntry<float> scaleEntry, float maxScale = 3f)
            : this(positionEntry, name, category, dotInfo, null, null, scaleEntry, maxScale) { }
        

        /// <summary>
        /// A font-size entry raises the slider maximum to 36; without one, the dot is a fixed
        /// 16-unit square. Either entry may be null, which hides its row in the window.
        /// </summary>
        internal Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, string name, string category, DotInfo dotInfo, ConfigEntry<bool>? toggleEntry = null, ConfigEntry<int>? fontSizeEntry = null)
            : this(positionEntry, name, category, dotInfo, toggleEntry, fontSizeEntry, null, fontSizeEntry == null ? 16 : 36) { }
        private Vector2ScreenOption(ConfigEntry<Vector2> positionEntry, string name, string category, DotInfo dotInfo, ConfigEntry<bool>? toggleEntry, ConfigEntry<int>? fontSizeEntry, ConfigEntry<float>? scaleEntry, float maxScale)
        {
            this.positionEntry = positionEntry;
            this.dotInfo = dotInfo;
            this.maxScale = maxScale;
            this.toggleEntry = toggleEntry;
            this.fontSizeEntry = fontSizeEntry;
            this.scaleEntry = scaleEntry;

            ModSettingsManager.AddOption(new GenericButtonOption(name, category, $"Position of {name}", "Open", CreateOptionWindow));
            EnsureAssets();
        }

        /// <summary>
        /// Preview geometry. dotAnchor is the dot's anchor and pivot inside the rect; rectAnchor,
        /// rectPivot and rectSize place and size the rect in the window. CalcMinMax turns these
        /// into slider ranges.
        /// </summary>
        internal readonly struct DotInfo
        {
            internal readonly Vector2 dotAnchor;
            internal readonly Vector2 rectAnchor;
            internal readonly Vector2 rectPivot;
            internal readonly Vector2 rectSize;
            internal DotInfo(Vector2 dotAnchor, Vector2 rectAnchor, Vector2 rectPivot, Vector2 rectSize)
            {
                this.dotAnchor = dotAnchor;
                this.rectAnchor = rectAnchor;
                this.rectPivot = rectPivot;
                this.rectSize = rectSize;
            }
        }

        internal static void LoadAssets(string assetFolder)
        {
            // Starts an asynchronous load of the game's bool settings button prefab; LoadImages
            // takes the checkbox sprites from it on completion.
            var op = Addressables.LoadAssetAsync<GameObject>("RoR2/Base/UI/SettingsEntryButton, Bool.prefab");
            op.Completed += Vector2ScreenBehaviour.LoadImages;

            // A relative folder is resolved to the folder name plus a file named lanrania beside
            // the assembly; a rooted path is used as the bundle file itself. That is the case when
            // EnsureAssets passes a found file.
            if (!Path.IsPathRooted(assetFolder))
                assetFolder = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), assetFolder, "lanrania");
            AssetBundle lanraniaBundle = AssetBundle.LoadFromFile(assetFolder);
            prefab = lanraniaBundle.LoadAsset<GameObject>("TextHud Screen");
            // Unload(false) frees the bundle but keeps the already loaded prefab usable.
            lanraniaBundle.Unload(false);
        }

        /// <summary>
        /// This searches every subfolder of the assembly's folder for a file named "lanrania". If
        /// none is found, only a warning is logged and the prefab stays null.
        /// </summary>
        private static void EnsureAssets()
        {
            // Unity's bool conversion treats a destroyed prefab as missing too.
            if (prefab)
                return;

            // If several matches exist, the first one enumerated is used.
            string foundFile = Directory.EnumerateFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "lanrania", SearchOption.AllDirectories).FirstOrDefault();
            if (foundFile != null)
            {
                LoadAssets(foundFile);
                return;
            }
            log.warning("failed to find lanrania assetbundle");
        }

        private void CreateOptionWindow()
        {
            // Each press creates a new window that destroys itself when closed.
            UnityEngine.Object.Instantiate(prefab).AddComponent<Vector2ScreenBehaviour>().SetStartingValues(this);
        }
    }
}
