// Stand-in for UnityEngine.Object (Unity engine): live-object registry, instance ids, Unity's null rules, Destroy/Instantiate/Find.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags
    {
        None = 0,
        HideInHierarchy = 1,
        HideInInspector = 2,
        DontSaveInEditor = 4,
        NotEditable = 8,
        DontSaveInBuild = 16,
        DontUnloadUnusedAsset = 32,
        DontSave = 52,
        HideAndDontSave = 61,
    }

    public enum FindObjectsSortMode
    {
        None = 0,
        InstanceID = 1,
    }

    public enum FindObjectsInactive
    {
        Exclude = 0,
        Include = 1,
    }

    public class Object
    {
        // Every live object by instance id; sorted so that finds come back in creation order.
        private static readonly SortedDictionary<int, Object> s_Live = new SortedDictionary<int, Object>();
        private static readonly object s_Lock = new object();
        private static int s_NextId;

        private int m_InstanceID;
        private string m_Name = "";
        internal bool m_Destroyed;
        internal bool m_DestroyQueued;
        internal bool m_Destroying; // teardown running (guards re-entry from OnDestroy)

        public Object()
        {
            lock (s_Lock)
            {
                m_InstanceID = ++s_NextId;
                s_Live[m_InstanceID] = this;
            }
        }

        public string name
        {
            get => GetName();
            set => SetName(value);
        }

        internal virtual string GetName() => m_Name;
        internal virtual void SetName(string value) => m_Name = value ?? "";

        public HideFlags hideFlags { get; set; }

        public int GetInstanceID() => m_InstanceID;

        private static bool CompareBaseObjects(Object lhs, Object rhs)
        {
            bool lhsNull = (object)lhs == null || lhs.m_Destroyed;
            bool rhsNull = (object)rhs == null || rhs.m_Destroyed;
            if ((object)rhs == null) return lhsNull;
            if ((object)lhs == null) return rhsNull;
            if (lhsNull && rhsNull && (object)lhs != (object)rhs) return false;
            return ReferenceEquals(lhs, rhs);
        }

        public static bool operator ==(Object x, Object y) => CompareBaseObjects(x, y);
        public static bool operator !=(Object x, Object y) => !CompareBaseObjects(x, y);
        public static implicit operator bool(Object exists) => !CompareBaseObjects(exists, null);

        public override bool Equals(object other)
        {
            if (other is Object o) return CompareBaseObjects(this, o);
            if (other == null) return m_Destroyed;
            return false;
        }

        public override int GetHashCode() => m_InstanceID;

        public override string ToString() => m_Destroyed ? "null" : name + " (" + GetType().FullName + ")";

        // ---- registry --------------------------------------------------------------------

        // Gives a memberwise or reflective clone its own id and registry entry.
        internal void Reregister()
        {
            lock (s_Lock)
            {
                m_InstanceID = ++s_NextId;
                s_Live[m_InstanceID] = this;
                m_Destroyed = false;
                m_DestroyQueued = false;
            }
        }

        internal void Unregister()
        {
            lock (s_Lock)
            {
                s_Live.Remove(m_InstanceID);
            }
        }

        internal static List<Object> SnapshotLive()
        {
            lock (s_Lock)
            {
                return new List<Object>(s_Live.Values);
            }
        }

        // Whether a find may return this object: scene objects (not bundle templates), active unless asked.
        internal virtual bool IsFindable(bool includeInactive) => !m_Destroyed;

        // ---- destroy --------------------------------------------------------------------

        public static void Destroy(Object obj, float t = 0f)
        {
            if ((object)obj == null || obj.m_Destroyed) return;
            StandInLoop.QueueDestroy(obj, t);
        }

        /// <summary>
        /// allowDestroyingAssets is ignored in this stub, so any object is torn down at once; Unity
        /// refuses to destroy an asset unless this flag is true.
        /// </summary>
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if ((object)obj == null || obj.m_Destroyed || obj.m_Destroying) return;
            obj.DestroyNow();
        }

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target as GameObject ?? (target as Component)?.gameObject;
            // This stub flags the root of whatever object is passed, even a child; Unity applies
            // DontDestroyOnLoad only to root GameObjects (or components on them) and logs a
            // warning for others.
            if ((object)go != null) go.transform.root.gameObject.m_DontDestroyOnLoad = true;
        }

        // Runs the object's teardown (OnDisable/OnDestroy where due) and marks it destroyed.
        internal virtual void DestroyNow()
        {
            m_Destroyed = true;
            Unregister();
        }

        // ---- instantiate ------------------------------------------------------------------

        public static T Instantiate<T>(T original) where T : Object =>
            (T)Cloner.Clone(original, null, false, null, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, null, null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)Cloner.Clone(original, parent, worldPositionStays, null, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
            (T)Cloner.Clone(original, null, false, position, rotation);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object =>
            (T)Cloner.Clone(original, parent, false, position, rotation);

        // ---- find ----------------------------------------------------------------------------

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(false).ToArray();

        /// <summary>
        /// sortMode is ignored in this stub, and results always come in ascending instance-id
        /// order; Unity promises no order for FindObjectsSortMode.None.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object =>
            FindAll<T>(findObjectsInactive == FindObjectsInactive.Include).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object => FindAll<T>(false).ToArray();

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => FindAll<T>(includeInactive).ToArray();

        public static T FindObjectOfType<T>() where T : Object => FindFirst<T>(false);

        public static T FindObjectOfType<T>(bool includeInactive) where T : Object => FindFirst<T>(includeInactive);

        public static T FindFirstObjectByType<T>() where T : Object => FindFirst<T>(false);

        public static T FindAnyObjectByType<T>() where T : Object => FindFirst<T>(false);

        private static List<T> FindAll<T>(bool includeInactive) where T : Object
        {
            var found = new List<T>();
            foreach (Object o in SnapshotLive())
            {
                if (o is T t && o.IsFindable(includeInactive)) found.Add(t);
            }
            return found;
        }

        private static T FindFirst<T>(bool includeInactive) where T : Object
        {
            foreach (Object o in SnapshotLive())
            {
                if (o is T t && o.IsFindable(includeInactive)) return t;
            }
            return null;
        }
    }
}
