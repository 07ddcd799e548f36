// Stand-in for Unity.Netcode.NetworkList<T> (Netcode for GameObjects): a list that raises OnListChanged at once on every change.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Unity.Netcode
{
    public struct NetworkListEvent<T>
    {
        public enum EventType : byte
        {
            Add,
            Insert,
            Remove,
            RemoveAt,
            Value,
            Clear,
            Full,
        }

        public EventType Type;
        public T Value;
        public T PreviousValue;
        public int Index;
    }

    public class NetworkList<T> : NetworkVariableBase, IEnumerable<T> where T : unmanaged, IEquatable<T>
    {
        public delegate void OnListChangedDelegate(NetworkListEvent<T> changeEvent);

        public event OnListChangedDelegate OnListChanged;

        private readonly List<T> m_List = new List<T>();

        public NetworkList() : this(null) { }

        public NetworkList(IEnumerable<T> values = default,
            NetworkVariableReadPermission readPerm = DefaultReadPerm,
            NetworkVariableWritePermission writePerm = DefaultWritePerm)
            : base(readPerm, writePerm)
        {
            if (values != null)
            {
                m_List.AddRange(values);
            }
        }

        public int Count => m_List.Count;

        public T this[int index]
        {
            get => m_List[index];
            set
            {
                T previous = m_List[index];
                m_List[index] = value;
                if (!previous.Equals(value))
                {
                    Raise(NetworkListEvent<T>.EventType.Value, value, index, previous);
                }
            }
        }

        public void Add(T item)
        {
            // There is no write-permission check in this stub. Netcode's list throws
            // InvalidOperationException when the local client may not write to it.
            m_List.Add(item);
            Raise(NetworkListEvent<T>.EventType.Add, item, m_List.Count - 1);
        }

        public void Insert(int index, T item)
        {
            m_List.Insert(index, item);
            Raise(NetworkListEvent<T>.EventType.Insert, item, index);
        }

        public bool Remove(T item)
        {
            int index = m_List.IndexOf(item);
            if (index < 0)
            {
                return false;
            }
            m_List.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.Remove, item, index);
            return true;
        }

        public void RemoveAt(int index)
        {
            T value = m_List[index];
            m_List.RemoveAt(index);
            Raise(NetworkListEvent<T>.EventType.RemoveAt, value, index);
        }

        public void Clear()
        {
            m_List.Clear();
            Raise(NetworkListEvent<T>.EventType.Clear, default, 0);
        }

        public bool Contains(T item) => m_List.IndexOf(item) >= 0;

        public int IndexOf(T item) => m_List.IndexOf(item);

        public IEnumerator<T> GetEnumerator() => m_List.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private void Raise(NetworkListEvent<T>.EventType type, T value, int index, T previous = default)
        {
            SetDirty(true);
            OnListChanged?.Invoke(new NetworkListEvent<T>
            {
                Type = type,
                Value = value,
                Index = index,
                PreviousValue = previous,
            });
        }

        public override void Dispose()
        {
            OnListChanged = null;
            base.Dispose();
        }
    }
}
