// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    /// <summary>The one scene of the stand-in: every live root GameObject is in it.</summary>
    public partial struct Scene
    {
        public string name => "main";
        public string path => "Assets/main.unity";
        public int buildIndex => 0;
        public bool isLoaded => true;
        public bool IsValid() => true;
        public int rootCount => GetRootGameObjects().Length;
        public GameObject[] GetRootGameObjects() => GameObject.s_all.FindAll(g => g.m_transform.m_parent == null && !g.m_destroyed).ToArray();
        public void GetRootGameObjects(List<GameObject> roots) { roots.Clear(); roots.AddRange(GetRootGameObjects()); }
    }

    public static partial class SceneManager
    {
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityEngine.Events.UnityAction<Scene> sceneUnloaded;
        public static event UnityEngine.Events.UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static Scene GetActiveScene() => default;
        public static Scene GetSceneAt(int index) => default;
        public static Scene GetSceneByName(string name) => default;
        public static void LoadScene(string sceneName) => sceneLoaded?.Invoke(default, LoadSceneMode.Single);
        public static void LoadScene(int index) => sceneLoaded?.Invoke(default, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => sceneLoaded?.Invoke(default, mode);
        public static AsyncOperation LoadSceneAsync(string sceneName) { LoadScene(sceneName); return new AsyncOperation(); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode) { LoadScene(sceneName, mode); return new AsyncOperation(); }
        public static void MoveGameObjectToScene(GameObject go, Scene scene) { }
    }
}
