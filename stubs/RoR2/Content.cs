// Stand-in for the game's content loading and catalogs (RoR2, RoR2.ContentManagement): the
// content manager collects the content pack providers and runs their three steps to the end,
// yielding on the operations they wait for; then the catalogs are built from the packs. Also the
// application's late update, the language folders and the console.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2.ContentManagement;
using UnityEngine;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace RoR2
{
    public static class RoR2Application
    {
        public static event Action onLateUpdate;
        internal static void RunLateUpdate()
        {
            // Pending operations advance here, once per late update and before any subscriber
            // runs, rather than through the engine's own loading.
            AsyncOperation.Tick();
            onLateUpdate?.Invoke();
        }
    }

    public static class Language
    {
        public static event Action<List<string>> collectLanguageRootFolders;
        public static List<string> GetLanguageRootFolders()
        {
            var folders = new List<string>();
            collectLanguageRootFolders?.Invoke(folders);
            return folders;
        }
    }

    public class ResourceAvailability
    {
        event Action onAvailable;
        public bool available { get; private set; }
        public void CallWhenAvailable(Action callback)
        {
            if (available) callback();
            else onAvailable += callback;
        }
        public void MakeAvailable()
        {
            available = true;
            onAvailable?.Invoke();
            onAvailable = null;
        }
    }

    public static class BodyCatalog
    {
        public static ResourceAvailability availability = new();
        static GameObject[] bodyPrefabs = new GameObject[0];

        /// <summary>Numbers the bodies in order and makes the catalog available.</summary>
        public static void SetBodyPrefabs(GameObject[] prefabs)
        {
            bodyPrefabs = prefabs;
            for (int i = 0; i < prefabs.Length; i++)
                prefabs[i].GetComponent<CharacterBody>().bodyIndex = (BodyIndex)i;
            availability.MakeAvailable();
        }
        public static BodyIndex FindBodyIndex(string bodyName)
        {
            int i = Array.FindIndex(bodyPrefabs, b => b.name == bodyName);
            return i < 0 ? BodyIndex.None : (BodyIndex)i;
        }
    }

    [Serializable]
    public struct SerializedValue
    {
        public UnityEngine.Object objectValue;
        public string stringValue;
    }

    [Serializable]
    public struct SerializedField
    {
        public string fieldName;
        public SerializedValue fieldValue;
    }

    [Serializable]
    public struct SerializedFieldCollection
    {
        public SerializedField[] serializedFields;
    }

    /// <summary>The values that a state's fields, its static ones too, take when the state is made.</summary>
    public class EntityStateConfiguration : ScriptableObject
    {
        public Type targetType;
        public SerializedFieldCollection serializedFieldsCollection = new() { serializedFields = new SerializedField[0] };
    }

    public static class EntityStateCatalog
    {
        public static readonly List<EntityStateConfiguration> configurations = new();

        public static EntityState InstantiateState(Type stateType)
        {
            var state = (EntityState)Activator.CreateInstance(stateType, true);
            foreach (var config in configurations.Where(c => c.targetType == stateType))
                foreach (var field in config.serializedFieldsCollection.serializedFields)
                {
                    var info = stateType.GetField(field.fieldName, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                    info?.SetValue(state, field.fieldValue.objectValue
                        ?? Convert.ChangeType(field.fieldValue.stringValue, info.FieldType, System.Globalization.CultureInfo.InvariantCulture));
                }
            return state;
        }
    }

    public class EffectDef
    {
        public GameObject prefab;
        public EffectDef(GameObject effectPrefab) => prefab = effectPrefab;
        public string name => prefab ? prefab.name : null;
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ConCommand : Attribute
    {
        public string commandName, helpText;
    }

    public struct ConCommandArgs { }

    /// <summary>Runs a [ConCommand] method of a loaded plug-in by its name.</summary>
    public class Console
    {
        public static readonly Console instance = new();
        /// <summary>
        /// Only the first word is used, and the method always receives an empty ConCommandArgs, so
        /// typed arguments are dropped. Only static methods in plug-in assemblies are searched,
        /// unlike the game console, which also knows its own commands and hands the arguments
        /// through.
        /// </summary>
        public void SubmitCmd(string cmd)
        {
            var words = cmd.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Select(p => p.Location).ToHashSet();
            var method = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic && plugins.Contains(a.Location)).SelectMany(a => a.GetTypes())
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
                .FirstOrDefault(m => m.GetCustomAttribute<ConCommand>()?.commandName == words[0]);
            if (method == null) Debug.Log($"\"{words[0]}\" is not a recognized ConCommand or ConVar.");
            else method.Invoke(null, new object[] { new ConCommandArgs() });
        }
    }
}

namespace RoR2.ContentManagement
{
    public interface IContentPackProvider
    {
        string identifier { get; }
        IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args);
        IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args);
        IEnumerator FinalizeAsync(FinalizeAsyncArgs args);
    }

    public class LoadStaticContentAsyncArgs
    {
        /// <summary>
        /// The value passed is ignored and nothing is recorded, whereas the game feeds each
        /// provider's reported progress into its loading progress.
        /// </summary>
        public void ReportProgress(float progress) { }
    }
    public class GetContentPackAsyncArgs { public ContentPack output = new(); }
    public class FinalizeAsyncArgs { }

    public class NamedAssetCollection<T> : IEnumerable<T>
    {
        readonly List<T> items = new();
        readonly Func<T, string> nameOf;
        public NamedAssetCollection(Func<T, string> nameOf) => this.nameOf = nameOf;
        public int Count => items.Count;
        public T Find(string name) => items.FirstOrDefault(i => nameOf(i) == name);
        public void Add(T[] assets) => items.AddRange(assets);
        internal void CopyFrom(NamedAssetCollection<T> other) { items.Clear(); items.AddRange(other.items); }
        public IEnumerator<T> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class ContentPack
    {
        public string identifier;
        public readonly NamedAssetCollection<GameObject> bodyPrefabs = new(o => o.name), projectilePrefabs = new(o => o.name);
        public readonly NamedAssetCollection<EntityStateConfiguration> entityStateConfigurations = new(o => o.name);
        public readonly NamedAssetCollection<EffectDef> effectDefs = new(o => o.name);

        public static void Copy(ContentPack src, ContentPack dest)
        {
            dest.identifier = src.identifier;
            dest.bodyPrefabs.CopyFrom(src.bodyPrefabs);
            dest.projectilePrefabs.CopyFrom(src.projectilePrefabs);
            dest.entityStateConfigurations.CopyFrom(src.entityStateConfigurations);
            dest.effectDefs.CopyFrom(src.effectDefs);
        }
    }

    public class SerializableContentPack : ScriptableObject
    {
        public GameObject[] bodyPrefabs = new GameObject[0], projectilePrefabs = new GameObject[0];
        public EntityStateConfiguration[] entityStateConfigurations = new EntityStateConfiguration[0];
        public GameObject[] effectDefs = new GameObject[0];

        public ContentPack CreateContentPack()
        {
            var pack = new ContentPack { identifier = name };
            pack.bodyPrefabs.Add(bodyPrefabs);
            pack.projectilePrefabs.Add(projectilePrefabs);
            pack.entityStateConfigurations.Add(entityStateConfigurations);
            pack.effectDefs.Add(effectDefs.Select(e => new EffectDef(e)).ToArray());
            return pack;
        }
    }

    public class ContentManager
    {
        public delegate void AddContentPackProviderDelegate(IContentPackProvider contentPackProvider);
        public static event Action<AddContentPackProviderDelegate> collectContentPackProviders;
        public static readonly List<ContentPack> allLoadedContentPacks = new();

        /// <summary>The game's loading: every provider's three steps to their end, then the
        /// catalogs from the packs.</summary>
        public static void LoadContentPacks()
        {
            var providers = new List<IContentPackProvider>();
            collectContentPackProviders?.Invoke(providers.Add);
            // Each provider runs all three of its steps before the next provider starts, while the
            // game runs each step across every provider before moving on to the next step.
            foreach (var provider in providers)
            {
                Run(provider.LoadStaticContentAsync(new LoadStaticContentAsyncArgs()));
                var output = new GetContentPackAsyncArgs();
                Run(provider.GenerateContentPackAsync(output));
                Run(provider.FinalizeAsync(new FinalizeAsyncArgs()));
                output.output.identifier = provider.identifier;
                allLoadedContentPacks.Add(output.output);
            }
            EntityStateCatalog.configurations.AddRange(allLoadedContentPacks.SelectMany(p => p.entityStateConfigurations));
            // Body indices follow pack order, then each pack's own order.
            BodyCatalog.SetBodyPrefabs(allLoadedContentPacks.SelectMany(p => p.bodyPrefabs).ToArray());
        }

        /// <summary>Runs a coroutine to its end: a frame per yield, nested coroutines in place,
        /// operations until they are done.</summary>
        public static void Run(IEnumerator routine)
        {
            while (routine.MoveNext())
            {
                switch (routine.Current)
                {
                    case IEnumerator nested: Run(nested); break;
                    // Yielded values other than nested enumerators and operations, such as a
                    // WaitForSeconds, cost just one frame here, whereas Unity would wait the full
                    // time.
                    case AsyncOperation op: while (!op.isDone) Host.Frame(); break;
                    default: Host.Frame(); break;
                }
            }
        }
    }
}
