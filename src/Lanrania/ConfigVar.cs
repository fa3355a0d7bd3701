using System;
using BepInEx.Configuration;

namespace Lanrania
{
    /// <summary>
    /// A config entry bound in the plug-in's config file when it is built. The value is read from
    /// the entry on each use, so a reload takes effect.
    /// </summary>
    internal class ConfigVar<T>
    {
        internal readonly ConfigEntry<T> entry;

        internal T value => entry.Value;

        internal ConfigVar(string section, string key, T defaultValue) : this(section, key, defaultValue, "") { }
        internal ConfigVar(string section, string key, T defaultValue, string description)
        {
            entry = Utilities.configFile.Bind(section, key, defaultValue, description);
        }
        /// <summary>
        /// Min and max become the entry's acceptable range.
        /// </summary>
        internal ConfigVar(string section, string key, T defaultValue, string description, T min, T max)
        {
            var range = (AcceptableValueBase)Activator.CreateInstance(typeof(AcceptableValueRange<>).MakeGenericType(typeof(T)), min, max)!;
            entry = Utilities.configFile.Bind(section, key, defaultValue, new ConfigDescription(description, range));
        }

        public static implicit operator T(ConfigVar<T> configVar) => configVar.value;
    }
}
