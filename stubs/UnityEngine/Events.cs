// Plain stand-in of the Unity engine (written from the mod's callers).
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
    public delegate void UnityAction<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);

    [Serializable]
    public abstract partial class UnityEventBase
    {
        public virtual int GetPersistentEventCount() => 0;
    }

    /// <summary>Listeners added at run time; Invoke calls them in order.</summary>
    [Serializable]
    public partial class UnityEvent : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) { if (call != null) m_calls.Add(call); }
        public void RemoveListener(UnityAction call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }
        public int ListenerCount => m_calls.Count;
        public void Invoke() { foreach (var c in m_calls.ToArray()) c(); }
    }

    [Serializable]
    public partial class UnityEvent<T0> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) { if (call != null) m_calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }
        public int ListenerCount => m_calls.Count;
        public void Invoke(T0 arg0) { foreach (var c in m_calls.ToArray()) c(arg0); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0, T1>> m_calls = new List<UnityAction<T0, T1>>();
        public void AddListener(UnityAction<T0, T1> call) { if (call != null) m_calls.Add(call); }
        public void RemoveListener(UnityAction<T0, T1> call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }
        public void Invoke(T0 arg0, T1 arg1) { foreach (var c in m_calls.ToArray()) c(arg0, arg1); }
    }

    [Serializable]
    public partial class UnityEvent<T0, T1, T2> : UnityEventBase
    {
        [NonSerialized] readonly List<UnityAction<T0, T1, T2>> m_calls = new List<UnityAction<T0, T1, T2>>();
        public void AddListener(UnityAction<T0, T1, T2> call) { if (call != null) m_calls.Add(call); }
        public void RemoveListener(UnityAction<T0, T1, T2> call) { m_calls.Remove(call); }
        public void RemoveAllListeners() { m_calls.Clear(); }
        public void Invoke(T0 arg0, T1 arg1, T2 arg2) { foreach (var c in m_calls.ToArray()) c(arg0, arg1, arg2); }
    }
}
