using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoR2;
using UnityEngine;
using MonoMod.Cil;

namespace Lanrania
{
    /// <summary>
    /// Shared helpers of the plug-in. Awake must run first, since the config file and the log come
    /// from the plug-in.
    /// </summary>
    internal static class Utilities
    {
        internal static ConfigFile configFile;

        /// <summary>
        /// Copies made by CreatePrefab are parented here. The holder is inactive, so the copies stay
        /// out of the scene and none of their components wake up.
        /// </summary>
        private static GameObject prefabHolder;

        internal static void Awake(BaseUnityPlugin plugin)
        {
            configFile = plugin.Config;
            log.source = BepInEx.Logging.Logger.CreateLogSource(plugin.Info.Metadata.Name);
        }

        /// <summary>
        /// Returns a copy of a game asset under a new name, so changing it leaves the original alone.
        /// </summary>
        internal static GameObject CreatePrefab(GameObject original, string name)
        {
            if (!prefabHolder)
            {
                prefabHolder = new GameObject("Lanrania Prefabs");
                prefabHolder.SetActive(false);
            }
            GameObject copy = Object.Instantiate(original, prefabHolder.transform, false);
            copy.name = name;
            return copy;
        }

        /// <summary>
        /// Sets the value that the configuration gives the named field of its state, adding the
        /// field when the configuration does not list it yet.
        /// </summary>
        internal static void ModifyStateConfig(EntityStateConfiguration config, string fieldName, Object value)
        {
            ref var fields = ref config.serializedFieldsCollection.serializedFields;
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].fieldName == fieldName)
                {
                    fields[i].fieldValue.objectValue = value;
                    return;
                }
            }
            System.Array.Resize(ref fields, fields.Length + 1);
            fields[^1] = new SerializedField { fieldName = fieldName, fieldValue = new SerializedValue { objectValue = value } };
        }

        /// <summary>
        /// True while the main key and every modifier of the shortcut are held.
        /// </summary>
        internal static bool IsKeyDown(KeyboardShortcut shortcut)
        {
            if (!Input.GetKey(shortcut.MainKey))
                return false;
            foreach (var modifier in shortcut.Modifiers)
            {
                if (!Input.GetKey(modifier))
                    return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Writes to the plug-in's log. Lowercase, as it is called.
    /// </summary>
    internal static class log
    {
        internal static ManualLogSource source;

        internal static void info(object data) => source.LogInfo(data);
        internal static void warning(object data) => source.LogWarning(data);
        internal static void error(object data) => source.LogError(data);

        /// <summary>
        /// Logs that the IL hook that calls this did not find the named instruction.
        /// </summary>
        internal static void LogErrorCaller(ILCursor c, string name, [CallerMemberName] string caller = "")
            => error($"{caller}: could not find {name} in {c.Context.Method.DeclaringType?.Name}.{c.Context.Method.Name}");
    }
}
