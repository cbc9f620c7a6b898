// Plain stand-in of the Unity engine (written from the mod's callers).
using System;

namespace UnityEngine
{
    /// <summary>Xorshift128 generator; InitState makes sequences repeatable.</summary>
    public static partial class Random
    {
        [Serializable]
        public partial struct State
        {
            /// <summary>
            /// The four state words are public uints here, readable and writable one by one. Unity
            /// keeps them private in Random.State, so callers there can only copy a state whole.
            /// </summary>
            public uint s0, s1, s2, s3;
        }

        static State s_state = Seeded(Environment.TickCount ^ (int)DateTime.UtcNow.Ticks);

        static State Seeded(int seed)
        {
            uint s = (uint)seed;
            State st;
            st.s0 = s;
            st.s1 = s = s * 1812433253u + 1u;
            st.s2 = s = s * 1812433253u + 1u;
            st.s3 = s * 1812433253u + 1u;
            if ((st.s0 | st.s1 | st.s2 | st.s3) == 0) st.s0 = 1;
            return st;
        }

        public static void InitState(int seed) { s_state = Seeded(seed); }
        [Obsolete] public static int seed { get { return (int)s_state.s0; } set { InitState(value); } }

        static uint Next()
        {
            uint t = s_state.s0 ^ (s_state.s0 << 11);
            s_state.s0 = s_state.s1;
            s_state.s1 = s_state.s2;
            s_state.s2 = s_state.s3;
            s_state.s3 = s_state.s3 ^ (s_state.s3 >> 19) ^ t ^ (t >> 8);
            return s_state.s3;
        }

        /// <summary>In [0, 1], both ends included.</summary>
        public static float value => (Next() & 0x7FFFFFu) / 8388607f;

        /// <summary>Floats: min and max included. Ints: max excluded.</summary>
        public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
        public static int Range(int minInclusive, int maxExclusive)
        {
            if (maxExclusive <= minInclusive) return minInclusive;
            return minInclusive + (int)(Next() % (uint)(maxExclusive - minInclusive));
        }

        public static Vector2 insideUnitCircle
        {
            get
            {
                float a = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
                return new Vector2(Mathf.Cos(a) * r, Mathf.Sin(a) * r);
            }
        }

        public static Vector3 onUnitSphere
        {
            get
            {
                float z = Range(-1f, 1f), a = value * 2f * Mathf.PI, r = Mathf.Sqrt(Math.Max(0f, 1f - z * z));
                return new Vector3(r * Mathf.Cos(a), r * Mathf.Sin(a), z);
            }
        }

        public static Vector3 insideUnitSphere => onUnitSphere * (float)Math.Pow(value, 1.0 / 3.0);
    }
}
