// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AnimatorCullingMode { AlwaysAnimate = 0, CullUpdateTransforms = 1, CullCompletely = 2 }
    public enum AnimatorUpdateMode { Normal = 0, AnimatePhysics = 1, UnscaledTime = 2 }
    public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
    public enum HumanBodyBones { Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftHand = 17, RightHand = 18 }

    public partial class RuntimeAnimatorController : Object
    {
        public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    }

    public partial class AnimatorOverrideController : RuntimeAnimatorController
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorOverrideController() { }
        public AnimatorOverrideController(RuntimeAnimatorController controller) { runtimeAnimatorController = controller; }
    }

    public partial class AnimationClip : Object
    {
        public float length { get; set; } = 1f;
        public float frameRate { get; set; } = 60f;
        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
    }

    public partial struct AnimatorStateInfo
    {
        public int fullPathHash;
        public int shortNameHash;
        public float normalizedTime;
        public float length;
        public float speed;
        public bool loop;
        public int tagHash;
        public bool IsName(string name) => Animator.StringToHash(name) == shortNameHash || Animator.StringToHash(name) == fullPathHash;
        public bool IsTag(string tag) => Animator.StringToHash(tag) == tagHash;
    }

    public partial class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    /// <summary>Parameters by hash; no animation plays.</summary>
    public partial class Animator : Behaviour
    {
        public Dictionary<int, float> m_floats = new Dictionary<int, float>();
        public Dictionary<int, int> m_ints = new Dictionary<int, int>();
        public Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
        public HashSet<int> m_triggers = new HashSet<int>();
        public int m_state;

        public static int StringToHash(string name)
        {
            unchecked
            {
                uint h = 2166136261;
                foreach (char c in name ?? "") { h ^= c; h *= 16777619; }
                return (int)h;
            }
        }

        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool keepAnimatorStateOnDisable { get; set; }
        public bool logWarnings { get; set; } = true;
        public bool fireEvents { get; set; } = true;
        public bool isHuman => avatar != null;
        public bool isInitialized => true;
        public bool hasBoundPlayables => false;
        public int layerCount => 1;
        public Vector3 deltaPosition => Vector3.zero;
        public Quaternion deltaRotation => Quaternion.identity;
        public Vector3 velocity => Vector3.zero;
        public Vector3 rootPosition { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rootRotation { get { return transform.rotation; } set { transform.rotation = value; } }
        public AnimatorControllerParameter[] parameters => new AnimatorControllerParameter[0];
        public int parameterCount => 0;

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), value);
        public void SetFloat(int id, float value) { m_floats[id] = value; }
        public void SetFloat(int id, float value, float dampTime, float deltaTime) { m_floats[id] = value; }
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => m_floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), value);
        public void SetInteger(int id, int value) { m_ints[id] = value; }
        public int GetInteger(string name) => GetInteger(StringToHash(name));
        public int GetInteger(int id) => m_ints.TryGetValue(id, out var v) ? v : 0;
        public void SetBool(string name, bool value) => SetBool(StringToHash(name), value);
        public void SetBool(int id, bool value) { m_bools[id] = value; }
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => m_bools.TryGetValue(id, out var v) && v;
        public void SetTrigger(string name) => SetTrigger(StringToHash(name));
        public void SetTrigger(int id) { m_triggers.Add(id); }
        public void ResetTrigger(string name) => ResetTrigger(StringToHash(name));
        public void ResetTrigger(int id) { m_triggers.Remove(id); }
        public bool IsParameterControlledByCurve(string name) => false;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, 0f);
        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, 0f);
        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);
        public void Play(int stateNameHash, int layer = -1, float normalizedTime = 0f) { m_state = stateNameHash; }
        public void CrossFade(string stateName, float normalizedTransitionDuration) => Play(stateName);
        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) => Play(stateName, layer);
        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = 0f) => Play(stateHashName, layer);
        public void CrossFadeInFixedTime(string stateName, float fixedTransitionDuration) => Play(stateName);
        public void CrossFadeInFixedTime(int stateHashName, float fixedTransitionDuration, int layer = -1) => Play(stateHashName, layer);
        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => new AnimatorStateInfo { shortNameHash = m_state, fullPathHash = m_state, speed = speed, length = 1f };
        public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => default;
        public bool IsInTransition(int layerIndex) => false;
        public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
        public void SetLayerWeight(int layerIndex, float weight) { }
        public int GetLayerIndex(string layerName) => -1;
        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
        public void Rebind() { }
        public void Update(float deltaTime) { }
        public void WriteDefaultValues() { }
        public bool HasState(int layerIndex, int stateID) => false;
    }

    public partial class Avatar : Object
    {
        public bool isHuman { get; set; }
        public bool isValid => true;
    }

    public partial class Animation : Behaviour
    {
        public AnimationClip clip { get; set; }
        public bool playAutomatically { get; set; } = true;
        public bool isPlaying { get; private set; }
        public bool Play() { isPlaying = clip != null; return isPlaying; }
        public bool Play(string animation) { isPlaying = true; return true; }
        public void Stop() { isPlaying = false; }
    }

    public partial struct ClothSphereColliderPair
    {
        public SphereCollider first { get; set; }
        public SphereCollider second { get; set; }
        public ClothSphereColliderPair(SphereCollider a) { first = a; second = null; }
        public ClothSphereColliderPair(SphereCollider a, SphereCollider b) { first = a; second = b; }
    }

    public partial struct ClothSkinningCoefficient
    {
        public float maxDistance;
        public float collisionSphereDistance;
    }

    public partial class Cloth : Component
    {
        public bool enabled { get; set; } = true;
        public float stretchingStiffness { get; set; } = 1f;
        public float bendingStiffness { get; set; }
        public float damping { get; set; }
        public float friction { get; set; } = 0.5f;
        public float collisionMassScale { get; set; }
        public bool useGravity { get; set; } = true;
        public bool useTethers { get; set; } = true;
        public float worldVelocityScale { get; set; } = 0.5f;
        public float worldAccelerationScale { get; set; } = 1f;
        public Vector3 externalAcceleration { get; set; }
        public Vector3 randomAcceleration { get; set; }
        public float sleepThreshold { get; set; } = 0.1f;
        public bool enableContinuousCollision { get; set; } = true;
        public CapsuleCollider[] capsuleColliders { get; set; } = new CapsuleCollider[0];
        public ClothSphereColliderPair[] sphereColliders { get; set; } = new ClothSphereColliderPair[0];
        public ClothSkinningCoefficient[] coefficients { get; set; } = new ClothSkinningCoefficient[0];
        public Vector3[] vertices => GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.m_vertices ?? new Vector3[0];
        public Vector3[] normals => GetComponent<SkinnedMeshRenderer>()?.sharedMesh?.m_normals ?? new Vector3[0];
        public void ClearTransformMotion() { }
        public void SetEnabledFading(bool enabled, float interpolationTime = 0.5f) { this.enabled = enabled; }
    }
}
