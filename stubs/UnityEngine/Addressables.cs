// Stand-in for Unity's Addressables: hands out the game's assets that the host registered under
// their addresses. A load is done at once.
using System;
using System.Collections.Generic;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public struct AsyncOperationHandle<T>
    {
        public T Result { get; internal set; }
        public event Action<AsyncOperationHandle<T>> Completed
        {
            add => value(this);
            remove { }
        }
    }
}

namespace UnityEngine.AddressableAssets
{
    public static class Addressables
    {
        /// <summary>The host's part: the game's assets by address.</summary>
        public static readonly Dictionary<string, object> assets = new();

        public static AsyncOperationHandle<T> LoadAssetAsync<T>(object key)
            => new() { Result = assets.TryGetValue((string)key, out var asset) ? (T)asset : default };
    }
}
