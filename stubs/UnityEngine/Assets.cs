// Stand-in for the Unity engine's assets and renderers (AssetBundle, AsyncOperation, Material,
// Shader, Sprite, Light, LineRenderer, ParticleSystem). Nothing is drawn: they hold their data.
// A bundle is a set of objects that the host registers under the bundle file's path.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.Collections;

namespace UnityEngine
{
    /// <summary>Ends after two frames, its progress going 0, 0.5, then 1.</summary>
    public class AsyncOperation
    {
        internal static readonly List<AsyncOperation> pending = new();
        public float progress { get; private set; }
        public bool isDone => progress >= 1f;
        internal AsyncOperation() => pending.Add(this);
        /// <summary>
        /// Every pending operation gains 0.5 on each tick, so each one finishes on its second tick,
        /// whereas in Unity progress follows the actual load.
        /// </summary>
        internal static void Tick()
        {
            foreach (var op in pending.ToList())
                op.progress += 0.5f;
            pending.RemoveAll(op => op.isDone);
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset { get; internal set; }
    }

    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> files = new();
        readonly Object[] assets;

        /// <summary>The host's part: the bundle that the file at this path holds.</summary>
        public AssetBundle(string path, params Object[] assets)
        {
            this.assets = assets;
            files[Path.GetFullPath(path)] = this;
        }

        /// <summary>
        /// No file is read here. Only a bundle registered under the same full path is found, and
        /// any other path gives null.
        /// </summary>
        public static AssetBundle LoadFromFile(string path) => files.GetValueOrDefault(Path.GetFullPath(path));
        public static AssetBundleCreateRequest LoadFromFileAsync(string path) => new() { assetBundle = LoadFromFile(path) };
        public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a.name == name);
        public AssetBundleRequest LoadAssetAsync<T>(string name) where T : Object => new() { asset = LoadAsset<T>(name) };
        /// <summary>
        /// The body is empty, so nothing is unloaded. In Unity this call frees the bundle and, when
        /// the argument is true, also destroys the objects loaded from it.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public class Shader : Object { }
    public class Sprite : Object { }

    public class Material : Object
    {
        public Shader shader;
        public readonly Dictionary<string, float> floats = new();
        public readonly HashSet<string> keywords = new();
        public Material(Shader shader) => this.shader = shader;
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            floats = new(source.floats);
            keywords = new(source.keywords);
        }
        public void SetFloat(string property, float value) => floats[property] = value;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
    }

    public class Renderer : Component
    {
        public Material material;
    }

    public class LineRenderer : Renderer
    {
        public int positionCount;
        public Vector3[] positions = new Vector3[0];
        public void SetPositions(NativeArray<Vector3> points) => positions = points.ToArray();
    }

    public class Light : Behaviour
    {
        public float range, intensity;
    }

    public class ParticleSystemRenderer : Renderer { }

    public class ParticleSystem : Component
    {
        MinMaxGradient color;
        Keyframe[] sizeKeys = new Keyframe[0];

        public ColorOverLifetimeModule colorOverLifetime => new() { system = this };
        public SizeOverLifetimeModule sizeOverLifetime => new() { system = this };

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
        }

        public struct MinMaxCurve
        {
            public AnimationCurve curve;
        }

        public struct ColorOverLifetimeModule
        {
            internal ParticleSystem system;
            public MinMaxGradient color { get => system.color; set => system.color = value; }
        }

        /// <summary>Hands out a copy of the curve; setting it back stores the copy's keys.</summary>
        public struct SizeOverLifetimeModule
        {
            internal ParticleSystem system;
            public MinMaxCurve size
            {
                get => new() { curve = new AnimationCurve { keys = system.sizeKeys.ToArray() } };
                set => system.sizeKeys = value.curve.keys.ToArray();
            }
        }
    }
}
