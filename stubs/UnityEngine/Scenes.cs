// Plain stand-in of the Unity engine (written from the mod's callers).
namespace UnityEngine.SceneManagement
{
    /// <summary>Holds the namespace that the mod's usings name.</summary>
    public enum LoadSceneMode { Single = 0, Additive = 1 }
}
