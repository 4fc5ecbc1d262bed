// Stand-in for Unity's Mathematics package, part of the Unity engine, which is not rebuilt: only the
// members the game calls.
using System;

namespace Unity.Mathematics
{
    public struct float3
    {
        public float x;
        public float y;
        public float z;

        public float3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct float4
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public float4(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public float4(float3 xyz, float w) : this(xyz.x, xyz.y, xyz.z, w)
        {
        }
    }

    public static class math
    {
        public static float distance(float3 a, float3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static float min(float a, float b) => MathF.Min(a, b);

        public static float max(float a, float b) => MathF.Max(a, b);

        public static float pow(float x, float y) => MathF.Pow(x, y);
    }

    /// <summary>
    /// Small deterministic generator (xorshift): the same seed gives the same sequence.
    /// </summary>
    public struct Random
    {
        uint state;

        public Random(uint seed)
        {
            state = seed;
        }

        /// <summary>
        /// A number from 0 to max - 1.
        /// </summary>
        public int NextInt(int max)
        {
            state ^= state << 13;
            state ^= state >> 17;
            state ^= state << 5;
            return (int)(state % (uint)max);
        }
    }
}
