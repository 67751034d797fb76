// Stand-in for Unity's UnityEngine.Events (not the real engine): UnityEvent with runtime listeners.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase { }

    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> m_calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_calls.Add(call);
        /// <summary>
        /// Only runtime listeners exist and run here; Unity's UnityEvent also invokes the
        /// persistent calls set up in the Inspector.
        /// </summary>
        public void Invoke() { foreach (UnityAction c in m_calls.ToArray()) c(); }
    }

    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> m_calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => m_calls.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> c in m_calls.ToArray()) c(arg0); }
    }
}
