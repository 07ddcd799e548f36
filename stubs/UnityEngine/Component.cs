// Stand-in for UnityEngine.Component (Unity engine): a part of a GameObject, with the GetComponent family.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject => m_GameObject;

        public Transform transform => m_GameObject?.transform;

        internal override string GetName() => (object)m_GameObject != null ? m_GameObject.name : base.GetName();

        internal override void SetName(string value)
        {
            if ((object)m_GameObject != null) m_GameObject.name = value;
            else base.SetName(value);
        }

        public string tag
        {
            get => m_GameObject.tag;
            set => m_GameObject.tag = value;
        }

        public bool CompareTag(string tag) => m_GameObject.CompareTag(tag);

        public T GetComponent<T>() => m_GameObject.GetComponent<T>();
        public Component GetComponent(Type type) => m_GameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => m_GameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => m_GameObject.GetComponents<T>();
        public void GetComponents<T>(List<T> results) => m_GameObject.GetComponents(results);
        public T GetComponentInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => m_GameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> result) => m_GameObject.GetComponentsInChildren(includeInactive, result);
        public void GetComponentsInChildren<T>(List<T> results) => m_GameObject.GetComponentsInChildren(false, results);
        public T GetComponentInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => m_GameObject.GetComponentsInParent<T>(includeInactive);

        internal override bool IsFindable(bool includeInactive) =>
            !m_Destroyed && (object)m_GameObject != null && m_GameObject.IsFindable(includeInactive);

        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            if (this is Transform && (object)m_GameObject != null && !m_GameObject.m_Destroyed)
            {
                Debug.LogError("Destroying the transform component is not allowed.");
                return;
            }
            m_Destroying = true;
            Lifecycle.TearDown(this);
            m_GameObject?.m_Components.Remove(this);
            base.DestroyNow();
        }
    }
}
