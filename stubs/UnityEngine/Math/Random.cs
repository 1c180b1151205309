// Stand-in for Unity's Random: static, seedable (InitState) random numbers backed by System.Random.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Draws every number from one shared System.Random behind a lock, so the properties and both
    /// Range overloads all read the same stream.
    /// </summary>
    public static class Random
    {
        private static readonly object s_Lock = new object();
        private static System.Random s_Rng = new System.Random();

        public static void InitState(int seed)
        {
            // A seed repeats the stream in this stub, but the numbers differ from Unity's, whose
            // InitState seeds its own xorshift generator rather than System.Random.
            lock (s_Lock) s_Rng = new System.Random(seed);
        }

        // 0..1, both ends included, like Unity.
        public static float value
        {
            get { lock (s_Lock) return s_Rng.Next(0, 16777217) / 16777216f; }
        }

        // Float overload: min and max both included.
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;

        // Int overload: max excluded; equal bounds give min; when max < min the result lies in (max, min].
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (minInclusive == maxExclusive) return minInclusive;
            lock (s_Lock)
            {
                if (maxExclusive > minInclusive) return (int)(minInclusive + s_Rng.NextInt64((long)maxExclusive - minInclusive));
                return (int)(minInclusive - s_Rng.NextInt64((long)minInclusive - maxExclusive));
            }
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float angle = value * Mathf.PI * 2f;
                float radius = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = value * 2f - 1f;
                float angle = value * Mathf.PI * 2f;
                float r = Mathf.Sqrt(Mathf.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(angle), r * Mathf.Sin(angle), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Cbrt(value);

        // Uniformly distributed rotation (Shoemake's method).
        public static Quaternion rotationUniform
        {
            get
            {
                float u1 = value, u2 = value * Mathf.PI * 2f, u3 = value * Mathf.PI * 2f;
                float a = Mathf.Sqrt(1f - u1), b = Mathf.Sqrt(u1);
                return new Quaternion(a * Mathf.Sin(u2), a * Mathf.Cos(u2), b * Mathf.Sin(u3), b * Mathf.Cos(u3));
            }
        }
        public static Quaternion rotation => rotationUniform;
    }
}
