using System;
using System.Reflection;
using UnityEngine;

namespace Selnovia
{
    // The world's size, for what is measured from its centre (the danger rings, the sky archipelagos):
    // Danger Rings/WorldRadius when set, else Expand World Size's radius when that mod is installed,
    // else the game's 10000 m times this world's WorldScale.
    public static class WorldSize
    {
        private static bool s_looked;
        private static MemberInfo s_expandRadius;

        /// <summary>The world's radius in metres.</summary>
        public static float Radius
        {
            get
            {
                if (Plugin.WorldRadius.Value > 0f) return Plugin.WorldRadius.Value;
                float expand = ExpandWorldRadius();
                return expand > 0f ? expand : 10000f * WorldScale.S;
            }
        }

        /// <summary>The radius against the game's own 10000 m.</summary>
        public static float Scale => Radius / 10000f;

        /// <summary>Expand World Size's world radius, or 0 when that mod isn't installed.</summary>
        private static float ExpandWorldRadius()
        {
            if (!s_looked)
            {
                s_looked = true;
                Type config = Type.GetType("ExpandWorldSize.Configuration, ExpandWorldSize");
                const BindingFlags any = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
                s_expandRadius = (MemberInfo)config?.GetProperty("WorldRadius", any) ?? config?.GetField("WorldRadius", any);
                if (s_expandRadius != null) Plugin.Log.LogInfo("world size: the radius comes from Expand World Size");
            }
            try
            {
                object value = s_expandRadius is PropertyInfo p ? p.GetValue(null) : (s_expandRadius as FieldInfo)?.GetValue(null);
                return value != null ? Convert.ToSingle(value) : 0f;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("world size: Expand World Size's radius: " + e.Message);
                s_expandRadius = null;
                return 0f;
            }
        }
    }
}
