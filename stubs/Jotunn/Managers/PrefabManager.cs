// Small working replacement of Jotunn (written from the mod's callers).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Jotunn.Managers
{
    /// <summary>Custom prefabs: copies of vanilla prefabs kept as inactive templates, registered into ZNetScene.</summary>
    public partial class PrefabManager
    {
        private static PrefabManager s_instance;
        public static PrefabManager Instance => s_instance ?? (s_instance = new PrefabManager());

        /// <summary>Fires once the game's vanilla prefabs are loaded (the host calls RaiseVanillaPrefabsAvailable).</summary>
        public static event Action OnVanillaPrefabsAvailable;

        /// <summary>Custom prefabs by name, in the order they were added.</summary>
        public Dictionary<string, GameObject> Prefabs { get; } = new Dictionary<string, GameObject>();
        private readonly List<GameObject> _order = new List<GameObject>();

        private GameObject _container;

        /// <summary>Inactive parent of every template, so the copies never run as live objects.</summary>
        public GameObject PrefabContainer
        {
            get
            {
                if (_container == null)
                {
                    _container = new GameObject("_JotunnPrefabContainer");
                    _container.SetActive(false);
                    UnityEngine.Object.DontDestroyOnLoad(_container);
                }
                return _container;
            }
        }

        /// <summary>Stand-in only: tells every OnVanillaPrefabsAvailable listener that the game's prefabs exist, then registers all custom content into the current game.</summary>
        public static void RaiseVanillaPrefabsAvailable()
        {
            var handlers = OnVanillaPrefabsAvailable;
            if (handlers != null)
            {
                foreach (Action handler in handlers.GetInvocationList())
                {
                    try { handler(); }
                    catch (Exception e) { Logger.Warning("Exception thrown at event OnVanillaPrefabsAvailable in " + handler.Method.DeclaringType + "." + handler.Method.Name + ":\n" + e); }
                }
            }
            SyncAll();
        }

        /// <summary>Stand-in only: puts every custom prefab, item, recipe, status effect, piece and command into the current game objects.</summary>
        public static void SyncAll()
        {
            Instance.SyncGame();
            ItemManager.Instance.SyncGame(true);
            PieceManager.Instance.SyncGame(true);
            CommandManager.Instance.SyncGame();
        }

        /// <summary>Stand-in only: forgets all custom content and event listeners of every manager (between tests).</summary>
        public static void ResetAll()
        {
            OnVanillaPrefabsAvailable = null;
            s_instance = null;
            ItemManager.Reset();
            PieceManager.Reset();
            CommandManager.Reset();
            GUIManager.Reset();
        }

        /// <summary>An empty networked prefab (a ZNetView when addZNetView) under the template container.</summary>
        public GameObject CreateEmptyPrefab(string name, bool addZNetView = true)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty");
            var go = new GameObject(name);
            go.transform.SetParent(PrefabContainer.transform, false);
            if (addZNetView)
            {
                var nview = go.AddComponent<ZNetView>();
                nview.m_persistent = true;
            }
            return go;
        }

        /// <summary>A copy of the named vanilla (or custom) prefab, renamed, kept inactive; AddPrefab registers it.</summary>
        public GameObject CreateClonedPrefab(string name, string baseName)
        {
            GameObject source = GetPrefab(baseName);
            if (source == null)
            {
                Logger.Warning("CreateClonedPrefab " + name + ": no prefab called " + baseName);
                return null;
            }
            return CreateClonedPrefab(name, source);
        }

        /// <summary>A copy of the given prefab, renamed, kept inactive; AddPrefab registers it.</summary>
        public GameObject CreateClonedPrefab(string name, GameObject baseObject)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("name is empty");
            if (baseObject == null) throw new ArgumentNullException(nameof(baseObject));
            GameObject copy = UnityEngine.Object.Instantiate(baseObject, PrefabContainer.transform);
            copy.name = name;
            return copy;
        }

        /// <summary>Registers a prefab: remembered by name and put into ZNetScene. False if another prefab already has the name.</summary>
        public bool AddPrefab(GameObject prefab)
        {
            if (prefab == null) throw new ArgumentNullException(nameof(prefab));
            GameObject existing;
            if (Prefabs.TryGetValue(prefab.name, out existing) && existing != null)
            {
                if (existing == prefab) return true;
                Logger.Warning("AddPrefab: a custom prefab called " + prefab.name + " already exists");
                return false;
            }
            if (existing == null && Prefabs.ContainsKey(prefab.name)) _order.RemoveAll(p => p == null || p.name == prefab.name);
            if (ZNetScene.instance != null && ZNetScene.instance.GetPrefab(prefab.name) != null)
            {
                Logger.Warning("AddPrefab: the game already has a prefab called " + prefab.name);
                return false;
            }
            Prefabs[prefab.name] = prefab;
            _order.Add(prefab);
            RegisterInScene(prefab);
            return true;
        }

        /// <summary>A custom prefab by name, else the game's (ZNetScene, then ObjectDB); null if none.</summary>
        public GameObject GetPrefab(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            GameObject found;
            if (Prefabs.TryGetValue(name, out found) && found != null) return found;
            if (ZNetScene.instance != null)
            {
                found = ZNetScene.instance.GetPrefab(name);
                if (found != null) return found;
            }
            if (ObjectDB.instance != null)
            {
                found = ObjectDB.instance.GetItemPrefab(name);
                if (found != null) return found;
            }
            return null;
        }

        internal void SyncGame()
        {
            _order.RemoveAll(p => p == null);
            foreach (var prefab in _order) RegisterInScene(prefab);
        }

        private static void RegisterInScene(GameObject prefab)
        {
            var scene = ZNetScene.instance;
            if (scene == null) return;
            int hash = prefab.name.GetStableHashCode();
            var list = prefab.GetComponent<ZNetView>() != null ? scene.m_prefabs : scene.m_nonNetViewPrefabs;
            if (!list.Contains(prefab)) list.Add(prefab);
            scene.m_namedPrefabs[hash] = prefab;
        }
    }
}
