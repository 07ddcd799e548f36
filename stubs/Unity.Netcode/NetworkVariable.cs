// Stand-in for Unity.Netcode.NetworkVariable<T> (Netcode for GameObjects): on the host a write changes the value and fires OnValueChanged at once.
using System;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public enum NetworkVariableReadPermission
    {
        Everyone,
        Owner,
    }

    public enum NetworkVariableWritePermission
    {
        Server,
        Owner,
    }

    [Serializable]
    public abstract class NetworkVariableBase : IDisposable
    {
        public const NetworkVariableReadPermission DefaultReadPerm = NetworkVariableReadPermission.Everyone;
        public const NetworkVariableWritePermission DefaultWritePerm = NetworkVariableWritePermission.Server;

        protected NetworkVariableBase(NetworkVariableReadPermission readPerm = DefaultReadPerm,
            NetworkVariableWritePermission writePerm = DefaultWritePerm)
        {
            ReadPerm = readPerm;
            WritePerm = writePerm;
        }

        // Plain fields (not readonly) so that a clone made by Instantiate keeps them.
        public NetworkVariableReadPermission ReadPerm;
        public NetworkVariableWritePermission WritePerm;


        public string Name { get; internal set; }

        public virtual void SetDirty(bool isDirty) { }

        public virtual void Dispose() { }
    }

    [Serializable]
    public class NetworkVariable<T> : NetworkVariableBase
    {
        public delegate void OnValueChangedDelegate(T previousValue, T newValue);

        /// <summary>Called with (previous, current) right after the value changes.</summary>
        public OnValueChangedDelegate OnValueChanged;

        private T m_InternalValue;

        /// <summary>A variable holding default(T) (also what Instantiate uses to give a clone its own variable).</summary>
        public NetworkVariable() : this(default(T))
        {
        }

        public NetworkVariable(T value = default,
            NetworkVariableReadPermission readPerm = DefaultReadPerm,
            NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            m_InternalValue = value;
        }

        public virtual T Value
        {
            get => m_InternalValue;
            set
            {
                if (EqualityComparer<T>.Default.Equals(m_InternalValue, value))
                {
                    return;
                }
                Set(value);
            }
        }

        private void Set(T value)
        {
            SetDirty(true);
            T previousValue = m_InternalValue;
            m_InternalValue = value;
            OnValueChanged?.Invoke(previousValue, m_InternalValue);
        }

        public override void Dispose()
        {
            OnValueChanged = null;
            base.Dispose();
        }
    }
}
