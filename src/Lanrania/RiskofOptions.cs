using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Lanrania
{
    /// <summary>
    /// Risk of Options is a soft dependency: its types are only touched in methods that run when
    /// the loader has loaded it.
    /// </summary>
    internal static class RiskofOptions
    {
        internal static bool enabled => Chainloader.PluginInfos.ContainsKey("com.rune580.riskofoptions");

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetSprite(Sprite sprite) => RiskOfOptions.ModSettingsManager.SetModIcon(sprite);
    }
}
