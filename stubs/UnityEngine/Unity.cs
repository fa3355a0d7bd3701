// Stand-in for Unity's Burst, Jobs, Collections and Mathematics packages: a job runs on the
// calling thread when it is scheduled, a NativeArray is a managed array, float3 is three floats.
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Unity.Burst
{
    public class BurstCompile : Attribute { }

    public static class BurstRuntime
    {
        /// <summary>Loads a native library built by Burst; a file that is no such library is refused.</summary>
        public static bool LoadAdditionalLibrary(string path)
        {
            try
            {
                System.Runtime.InteropServices.NativeLibrary.Free(System.Runtime.InteropServices.NativeLibrary.Load(path));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}

namespace Unity.Collections
{
    public enum Allocator { TempJob }
    public enum NativeArrayOptions { ClearMemory }

    public struct NativeArray<T> where T : struct
    {
        T[] items;
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory) => items = new T[length];
        public bool IsCreated => items != null;
        public int Length => items.Length;
        public T this[int index] { get => items[index]; set => items[index] = value; }
        public void Dispose() => items = null;
        public T[] ToArray() => (T[])items.Clone();
        /// <summary>Views the same memory as another type of the same size.</summary>
        public NativeArray<U> Reinterpret<U>() where U : struct
            => new() { items = Unsafe.As<U[]>(items) };
    }
}

namespace Unity.Jobs
{
    public interface IJob
    {
        void Execute();
    }

    public struct JobHandle
    {
        public void Complete() { }
    }

    public static class IJobExtensions
    {
        /// <summary>Runs the job at once, so it has run when Complete returns.</summary>
        public static JobHandle Schedule<T>(this T job) where T : struct, IJob
        {
            job.Execute();
            return default;
        }
    }
}

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x, y, z;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float3 zero => default;
        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator *(float d, float3 a) => new(a.x * d, a.y * d, a.z * d);
        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);
    }

    public static class math
    {
        public static float max(float a, float b) => MathF.Max(a, b);
    }
}
