// Plain stand-in of Valheim's own classes (effects, effect areas, timed removal, birds), written from the mod's callers.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>A list of effect prefabs spawned together (a sound, some particles...).</summary>
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (EffectData e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    /// <summary>Instantiates each enabled effect at the point (attached to the parent when asked).</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        var made = new List<GameObject>();
        if (m_effectPrefabs == null) return made.ToArray();
        foreach (EffectData e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            if (variant >= 0 && e.m_variant >= 0 && e.m_variant != variant) continue;
            Vector3 pos = basePos;
            Quaternion rot = e.m_randomRotation ? Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) : baseRot;
            Transform parent = baseParent;
            if (parent != null && !string.IsNullOrEmpty(e.m_childTransform))
            {
                Transform child = Utils.FindChild(parent, e.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    pos = child.position;
                }
            }
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, pos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if ((e.m_attach || e.m_follow) && parent != null) go.transform.SetParent(parent, true);
            made.Add(go);
        }
        return made.ToArray();
    }
}

/// <summary>An area with an effect on what is inside (fire heat, no monsters, base...).</summary>
public partial class EffectArea : MonoBehaviour
{
    [Flags]
    public enum Type
    {
        None = 0,
        Heat = 1,
        Fire = 2,
        PlayerBase = 4,
        Burning = 8,
    }

    public static readonly List<EffectArea> s_allAreas = new List<EffectArea>();

    public Type m_type = Type.None;
    /// <summary>Radius of the area round the object (the game takes it from the collider).</summary>
    public float m_radius = 3f;

    public void Awake()
    {
        if (!gameObject.activeInHierarchy) return;
        if (!s_allAreas.Contains(this)) s_allAreas.Add(this);
    }

    public void OnDestroy() => s_allAreas.Remove(this);

    public static List<EffectArea> GetAllAreas()
    {
        s_allAreas.RemoveAll(a => a == null);
        return s_allAreas;
    }

    public static int GetBaseValue(Vector3 p, float radius)
    {
        int n = 0;
        foreach (EffectArea a in GetAllAreas())
            if ((a.m_type & Type.PlayerBase) != 0 && Vector3.Distance(a.transform.position, p) <= a.m_radius + radius) n++;
        return n;
    }
}

/// <summary>The game's audio routing.</summary>
public partial class AudioMan : MonoBehaviour
{
    private static AudioMan s_instance;
    public static AudioMan instance => s_instance;

    public UnityEngine.Audio.AudioMixerGroup m_ambientMixer;

    public void Awake()
    {
        s_instance = this;
        if (m_ambientMixer == null) m_ambientMixer = new UnityEngine.Audio.AudioMixerGroup { name = "Ambient" };
    }

    public void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }
}

/// <summary>Clears the Mistlands mist round itself.</summary>
public partial class Demister : MonoBehaviour
{
    public static readonly List<Demister> m_instances = new List<Demister>();

    public float m_disableForcefieldDelay;
    public ParticleSystemForceField m_forceField;

    public void Awake()
    {
        if (m_forceField == null) m_forceField = GetComponent<ParticleSystemForceField>();
    }

    public void OnEnable()
    {
        if (!m_instances.Contains(this)) m_instances.Add(this);
    }

    public void OnDisable() => m_instances.Remove(this);
    public void OnDestroy() => m_instances.Remove(this);
}

/// <summary>Removes its object after a while.</summary>
public partial class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 1f;
    public bool m_triggerOnAwake;
    public bool m_forceTakeOwnershipAndDestroy;
    [NonSerialized] public ZNetView m_nview;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        if (m_triggerOnAwake && gameObject.activeInHierarchy) Trigger();
    }

    public void Trigger() => Invoke(nameof(DestroyNow), m_timeout);

    public void Trigger(float timeout)
    {
        CancelInvoke(nameof(DestroyNow));
        Invoke(nameof(DestroyNow), timeout);
    }

    public void DestroyNow()
    {
        if (m_nview != null && m_nview.IsValid())
        {
            if (!m_nview.IsOwner())
            {
                if (!m_forceTakeOwnershipAndDestroy) return;
                m_nview.ClaimOwnership();
            }
            ZNetScene.instance?.Destroy(gameObject);
            if (ZNetScene.instance == null) UnityEngine.Object.Destroy(gameObject);
            return;
        }
        UnityEngine.Object.Destroy(gameObject);
    }
}

/// <summary>Footstep sounds and marks of a character.</summary>
public partial class FootStep : MonoBehaviour
{
    [Serializable]
    public partial class StepEffect
    {
        public string m_name = "";
    }
}

/// <summary>A bird circling a spot, landing now and then.</summary>
public partial class RandomFlyingBird : MonoBehaviour
{
    public float m_flyRange = 20f;
    public float m_speed = 10f;
    public bool m_singleModel;
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
    [NonSerialized] public Vector3 m_spawnPoint;
    [NonSerialized] public float m_angle;

    public void Start()
    {
        m_spawnPoint = transform.position;
        m_angle = UnityEngine.Random.Range(0f, 360f);
    }

    /// <summary>
    /// This stub only moves the bird round a circle of half m_flyRange about its start point at a
    /// fixed speed. It never lands, never switches between m_flyingModel and m_landedModel, and
    /// never reads m_singleModel. The game's bird does land now and then.
    /// </summary>
    public void Update()
    {
        m_angle += m_speed / Mathf.Max(1f, m_flyRange) * Time.deltaTime * Mathf.Rad2Deg;
        float a = m_angle * Mathf.Deg2Rad;
        transform.position = m_spawnPoint + new Vector3(Mathf.Cos(a) * m_flyRange * 0.5f, 0f, Mathf.Sin(a) * m_flyRange * 0.5f);
    }
}
