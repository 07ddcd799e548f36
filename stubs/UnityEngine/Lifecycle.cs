// Stand-in for Unity's native message dispatch (Unity engine): Awake/OnEnable/OnDisable/OnDestroy by reflection, activation and teardown.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> s_Messages = new Dictionary<(Type, string), MethodInfo>();

        // Behaviours with a Start/Update/LateUpdate message, in execution order.
        private static readonly List<Behaviour> s_Ticked = new List<Behaviour>();
        private static bool s_TickedDirty;

        internal static MethodInfo FindMessage(Type type, string name)
        {
            lock (s_Messages)
            {
                if (s_Messages.TryGetValue((type, name), out MethodInfo cached)) return cached;
                MethodInfo found = null;
                for (Type t = type; t != null && t != typeof(Object); t = t.BaseType)
                {
                    found = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                    if (found != null) break;
                }
                s_Messages[(type, name)] = found;
                return found;
            }
        }

        internal static void CallMessage(Object target, string name)
        {
            MethodInfo m = FindMessage(target.GetType(), name);
            if (m == null) return;
            try
            {
                m.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                StandInLoop.ReportException(e.InnerException ?? e, target);
            }
        }

        // ---- activation --------------------------------------------------------------------

        // Brings one component in line with its object's state: Awake once active, then OnEnable/OnDisable.
        internal static void Refresh(Component c)
        {
            if (!(c is Behaviour b) || c.m_Destroyed) return;
            GameObject go = c.m_GameObject;
            if ((object)go == null) return;
            if (!b.m_Awoken && go.activeInHierarchy)
            {
                b.m_Awoken = true;
                Track(b);
                CallMessage(b, "Awake");
                if (b.m_Destroyed) return;
            }
            bool live = b.m_Awoken && b.m_Enabled && !go.m_Destroyed && go.activeInHierarchy;
            if (live == b.m_Live) return;
            b.m_Live = live;
            CallMessage(b, live ? "OnEnable" : "OnDisable");
        }

        internal static void RefreshHierarchy(GameObject root)
        {
            foreach (GameObject go in Hierarchy(root, true))
            {
                foreach (Component c in go.m_Components.ToArray()) Refresh(c);
            }
        }

        // Pre-order walk of an object and its descendants; inactive branches skipped unless asked.
        internal static List<GameObject> Hierarchy(GameObject root, bool includeInactive)
        {
            var list = new List<GameObject>();
            if (!includeInactive && !root.IsActiveChain()) return list;
            Walk(root.transform, includeInactive, list);
            return list;
        }

        private static void Walk(Transform t, bool includeInactive, List<GameObject> list)
        {
            list.Add(t.m_GameObject);
            foreach (Transform child in t.m_Children.ToArray())
            {
                if (includeInactive || child.m_GameObject.m_ActiveSelf) Walk(child, includeInactive, list);
            }
        }

        // ---- teardown -------------------------------------------------------------------------

        internal static void TearDown(Component c)
        {
            if (!(c is Behaviour b)) return;
            if (b.m_Live)
            {
                b.m_Live = false;
                CallMessage(b, "OnDisable");
            }
            if (b.m_Awoken) CallMessage(b, "OnDestroy");
        }

        internal static void DestroyGameObject(GameObject root)
        {
            List<GameObject> all = Hierarchy(root, true);
            foreach (GameObject go in all)
            {
                go.m_Destroying = true;
                foreach (Component c in go.m_Components) c.m_Destroying = true;
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_Live && !b.m_Destroyed)
                    {
                        b.m_Live = false;
                        CallMessage(b, "OnDisable");
                    }
                }
            }
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    if (c is Behaviour b && b.m_Awoken && !b.m_Destroyed) CallMessage(b, "OnDestroy");
                }
            }
            Transform rt = root.transform;
            rt.m_Parent?.m_Children.Remove(rt);
            rt.m_Parent = null;
            foreach (GameObject go in all)
            {
                foreach (Component c in go.m_Components.ToArray())
                {
                    c.m_Destroyed = true;
                    c.Unregister();
                }
                go.MarkDestroyed();
            }
        }

        // ---- the loop's list ---------------------------------------------------------------

        private static void Track(Behaviour b)
        {
            Type t = b.GetType();
            if (FindMessage(t, "Start") == null && FindMessage(t, "Update") == null && FindMessage(t, "LateUpdate") == null) return;
            s_Ticked.Add(b);
            s_TickedDirty = true;
        }

        internal static Behaviour[] TickedSnapshot()
        {
            if (s_TickedDirty)
            {
                s_Ticked.RemoveAll(x => x.m_Destroyed);
                // Stable: by [DefaultExecutionOrder], then by when each woke.
                var ordered = new List<Behaviour>(s_Ticked);
                var index = new Dictionary<Behaviour, int>();
                for (int i = 0; i < ordered.Count; i++) index[ordered[i]] = i;
                // Ties keep the order in which the behaviours woke, which Unity does not promise
                // for scripts that share an execution order.
                ordered.Sort((x, y) =>
                {
                    int orderX = ExecutionOrder(x.GetType()), orderY = ExecutionOrder(y.GetType());
                    return orderX != orderY ? orderX.CompareTo(orderY) : index[x].CompareTo(index[y]);
                });
                s_Ticked.Clear();
                s_Ticked.AddRange(ordered);
                s_TickedDirty = false;
            }
            return s_Ticked.ToArray();
        }

        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();

        private static int ExecutionOrder(Type t)
        {
            if (!s_Order.TryGetValue(t, out int order))
            {
                // Only the attribute counts here, while Unity also applies the project's Script
                // Execution Order settings.
                order = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
                s_Order[t] = order;
            }
            return order;
        }
    }
}
