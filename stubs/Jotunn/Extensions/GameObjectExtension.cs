// Small working replacement of Jotunn (written from the mod's callers).
using UnityEngine;

namespace Jotunn.Extensions
{
    /// <summary>Small GameObject helpers Jötunn offers as extension methods.</summary>
    public static partial class GameObjectExtension
    {
        /// <summary>The component of type T on the object, added if it has none.</summary>
        public static T GetOrAddComponent<T>(this GameObject gameObject) where T : Component
        {
            T found = gameObject.GetComponent<T>();
            return found != null ? found : gameObject.AddComponent<T>();
        }
    }
}
