// Stand-in for UnityEngine.GameObject (Unity engine): components, active flags, layer, tag, scene membership.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_Components = new List<Component>();
        internal Transform m_Transform;
        internal bool m_ActiveSelf = true;
        internal bool m_IsAsset; // bundle template root: not in any scene, never awakened
        internal bool m_DontDestroyOnLoad;
        private int m_Layer;
        private string m_Tag = "Untagged";

        public GameObject() : this("New Game Object") { }

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Type transformType = typeof(Transform);
            foreach (Type t in components)
            {
                if (t != null && typeof(Transform).IsAssignableFrom(t)) transformType = t;
            }
            Attach((Transform)Activator.CreateInstance(transformType, nonPublic: true));
            foreach (Type t in components)
            {
                if (t != null && !typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
            }
        }

        // A bare object without a transform, for the cloner.
        internal GameObject(bool bare)
        {
        }

        internal void Attach(Component c)
        {
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Transform tr) m_Transform = tr;
        }

        public Transform transform => m_Transform;

        public GameObject gameObject => this;

        public int layer
        {
            get => m_Layer;
            set
            {
                if (value < 0 || value > 31) Debug.LogError("A game object can only be in one layer. The layer needs to be in the range [0...31]");
                else m_Layer = value;
            }
        }

        public string tag
        {
            get => m_Tag;
            // Any string is accepted, and null or empty become "Untagged"; Unity only allows tags
            // defined in the project and reports an error for any other.
            set => m_Tag = string.IsNullOrEmpty(value) ? "Untagged" : value;
        }

        public bool CompareTag(string tag) => m_Tag == tag;

        public bool activeSelf => m_ActiveSelf;

        public bool activeInHierarchy => IsActiveChain() && !transform.root.gameObject.m_IsAsset;

        // activeSelf of this object and all its parents (what GetComponentInChildren checks, also on templates).
        internal bool IsActiveChain()
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!t.m_GameObject.m_ActiveSelf) return false;
            }
            return true;
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Lifecycle.RefreshHierarchy(this);
        }

        public Scene scene
        {
            get
            {
                GameObject root = transform.root.gameObject;
                if (root.m_IsAsset) return default;
                // Every scene object reports the active scene unless it is marked
                // DontDestroyOnLoad; Unity returns the scene the object belongs to, which need not
                // be the active one when several scenes are loaded.
                return root.m_DontDestroyOnLoad ? Scene.DontDestroyOnLoadScene : SceneManager.GetActiveScene();
            }
        }

        internal override bool IsFindable(bool includeInactive) =>
            !m_Destroyed && !transform.root.gameObject.m_IsAsset && (includeInactive || activeInHierarchy);

        // ---- components -----------------------------------------------------------------

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type componentType)
        {
            if (typeof(Transform).IsAssignableFrom(componentType)) return m_Transform;
            if (componentType.IsAbstract)
            {
                Debug.LogError("Cannot add component of abstract type " + componentType.Name);
                return null;
            }
            // Attributes on the type are not looked at, so nothing named by RequireComponent is
            // added; Unity adds those required components along with the new one.
            var c = (Component)Activator.CreateInstance(componentType, nonPublic: true);
            Attach(c);
            Lifecycle.Refresh(c);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) return t;
            }
            return default;
        }

        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components)
            {
                if (type.IsInstanceOfType(c) && !c.m_Destroyed) return c;
            }
            return null;
        }

        public bool TryGetComponent<T>(out T component)
        {
            component = GetComponent<T>();
            return component != null;
        }

        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            GetComponents(list);
            return list.ToArray();
        }

        public void GetComponents<T>(List<T> results)
        {
            results.Clear();
            foreach (Component c in m_Components)
            {
                if (c is T t && !c.m_Destroyed) results.Add(t);
            }
        }

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            foreach (GameObject go in Lifecycle.Hierarchy(this, includeInactive))
            {
                T found = go.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            GetComponentsInChildren(includeInactive, list);
            return list.ToArray();
        }

        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results)
        {
            results.Clear();
            foreach (GameObject go in Lifecycle.Hierarchy(this, includeInactive))
            {
                foreach (Component c in go.m_Components)
                {
                    if (c is T t && !c.m_Destroyed) results.Add(t);
                }
            }
        }

        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.IsActiveChain()) continue;
                T found = t.m_GameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }

        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (Transform t = m_Transform; (object)t != null; t = t.m_Parent)
            {
                if (!includeInactive && !t.m_GameObject.IsActiveChain()) continue;
                foreach (Component c in t.m_GameObject.m_Components)
                {
                    if (c is T found && !c.m_Destroyed) list.Add(found);
                }
            }
            return list.ToArray();
        }

        // ---- statics --------------------------------------------------------------------------

        // First active scene object with this name, or this path ("a/b") from a root.
        public static GameObject Find(string name)
        {
            foreach (Object o in SnapshotLive())
            {
                if (o is GameObject go && go.IsFindable(false))
                {
                    if (name.IndexOf('/') < 0)
                    {
                        if (go.name == name) return go;
                    }
                    else if ((object)go.transform.m_Parent == null)
                    {
                        Transform found = go.transform.Find(name.TrimStart('/').Substring(name.TrimStart('/').IndexOf('/') + 1));
                        string first = name.TrimStart('/').Split('/')[0];
                        if (go.name == first && (object)found != null && found.gameObject.activeInHierarchy) return found.gameObject;
                    }
                }
            }
            return null;
        }

        internal override void DestroyNow()
        {
            if (m_Destroyed || m_Destroying) return;
            Lifecycle.DestroyGameObject(this);
        }

        internal void MarkDestroyed() => base.DestroyNow();
    }
}
