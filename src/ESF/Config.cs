/*
 * Binds the mod's config file and creates the two text HUD elements that ESFController reads from
 * its static fields. When the options menu is present, it also adds screen-position options for
 * both HUDs. A console command reloads the file at runtime. The camera settings are kept as static
 * ConfigVar fields, and tpCameraRoll is read by the camera mode.
 */
using BepInEx.Configuration;
using ESF.Components;
using RiskOfOptions.OptionConfigs;
using RiskOfOptions.Options;
using RoR2;
using UnityEngine;
using Lanrania;
using RoO = Lanrania.RoO;

namespace ESF
{
    internal static class Config
    {
        internal static void DoConfig(ConfigFile configFile)
        {
            configFile.Bind("", "Version", "1", "");
            ESFController.textHud = new TextHud(configFile, "ESF Text", new(600, 500), true, 16);
            ESFController.oobText = new TextHud(configFile, "Out of Bounds", new(960, 720), true, 64)
            {
                alignment = TMPro.TextAlignmentOptions.Center
            };

            // The options menu is optional, so those options are added only when it is detected.
            if (RiskofOptions.enabled)
                DoRiskOfOptions();
        }

        private static void DoRiskOfOptions()
        {
            // The Vector2 option's assets load from the Assets folder before either HUD adds its
            // option.
            RoO.Vector2ScreenOption.LoadAssets("Assets");
            ESFController.textHud.AddRoOVector2Option();
            ESFController.oobText.AddRoOVector2Option();
        }

        [ConCommand(commandName = "esf_reloadconfig", helpText = "Reloads the config file of ESF mod")]
        static void ReloadConfig(ConCommandArgs args)
        {
            // Reloads the same config file from disk without restarting the game.
            Utilities.configFile.Reload();
            Debug.Log("Reloaded ESF config");
        }

        internal readonly static ConfigVar<bool> swapYawRoll = new("Camera", "Swap Yaw and Roll", false, "If enabled, horizontal mouse will apply yaw, and strafe keys will roll");
        internal readonly static ConfigVar<bool> scopeToggle = new("Camera", "Scope Toggle", true, "If scope should be a toggle instead of a hold");
        internal readonly static ConfigVar<bool> tpCameraRoll = new("Camera", "Third Person Camera Roll", false, "If the third person camera should be affected by roll");
    }
}
