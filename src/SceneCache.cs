using System;
using System.Collections.Generic;
using UnityEngine;

namespace Selnovia
{
    /// <summary>FindObjectsByType scans and allocates on every call. Results are cached per
    /// type for a short window; destroyed objects are filtered per call.</summary>
    public static class SceneCache
    {
        private static readonly Dictionary<Type, (float at, UnityEngine.Object[] objs)> s_cache =
            new Dictionary<Type, (float, UnityEngine.Object[])>();

        public static List<T> All<T>(float maxAge = 1f) where T : UnityEngine.Object
        {
            if (!s_cache.TryGetValue(typeof(T), out var e) || Time.time - e.at > maxAge)
            {
                float t = Time.time;
                UnityEngine.Object[] objs = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
                e = (t, objs);
                s_cache[typeof(T)] = e;
            }
            var list = new List<T>(e.objs.Length);
            foreach (UnityEngine.Object o in e.objs) if (o != null) list.Add((T)(object)o);
            return list;
        }
    }
}
