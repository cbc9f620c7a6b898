// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public abstract partial class UnityEventBase
    {
    }

    /// <summary>Listeners added at run time; Invoke calls them in order.</summary>
    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) m_calls.Add(call); }
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }
}
