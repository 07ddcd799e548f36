// Stand-in for Unity's Instantiate machinery (Unity engine): deep clone of a GameObject hierarchy with references inside it remapped.
#pragma warning disable SYSLIB0050 // Unity's own rules read the [Serializable]/[NonSerialized] marks.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    // Copy rules: fields declared by the stand-in's own types (this assembly) are all copied, like native component
    // state; fields declared by other assemblies follow Unity serialization (public or [SerializeField], not
    // [NonSerialized], not readonly, of a serializable type); the rest keep what the constructor gave them.
    // Object references inside the cloned hierarchy point at the clones; arrays and lists are copied.
    internal static class Cloner
    {
        private static readonly Assembly s_Stubs = typeof(Object).Assembly;

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if ((object)original == null || original.m_Destroyed)
            {
                throw new ArgumentException("The Object you want to instantiate is null.");
            }
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if ((object)source == null) return CloneLoose(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            GameObject root = CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component src) CopyComponent(src, (Component)pair.Value, map);
            }
            root.name = source.name + "(Clone)";

            Transform sourceTransform = source.transform, rootTransform = root.transform;
            if ((object)parent != null)
            {
                rootTransform.m_Parent = parent;
                parent.m_Children.Add(rootTransform);
            }
            if (position.HasValue)
            {
                rootTransform.position = position.Value;
                rootTransform.rotation = rotation ?? Quaternion.identity;
            }
            else if ((object)parent == null || worldPositionStays)
            {
                rootTransform.position = sourceTransform.position;
                rootTransform.rotation = sourceTransform.rotation;
            }
            Lifecycle.RefreshHierarchy(root);
            return original is GameObject ? root : map[original];
        }

        private static GameObject CloneTree(GameObject src, Dictionary<Object, Object> map)
        {
            var go = new GameObject(bare: true)
            {
                name = src.name,
                layer = src.layer,
                tag = src.tag,
                hideFlags = src.hideFlags,
            };
            go.m_ActiveSelf = src.m_ActiveSelf;
            map[src] = go;
            foreach (Component c in src.m_Components.ToArray())
            {
                if (c.m_Destroyed) continue;
                var copy = (Component)NewInstance(c.GetType());
                go.Attach(copy);
                map[c] = copy;
            }
            foreach (Transform child in src.transform.m_Children.ToArray())
            {
                if (child.m_Destroyed) continue;
                GameObject childCopy = CloneTree(child.m_GameObject, map);
                childCopy.transform.m_Parent = go.transform;
                go.transform.m_Children.Add(childCopy.transform);
            }
            return go;
        }

        private static object NewInstance(Type type)
        {
            try
            {
                return Activator.CreateInstance(type, nonPublic: true);
            }
            catch (MissingMethodException)
            {
                object instance = RuntimeHelpers.GetUninitializedObject(type);
                if (instance is Object unityObject) unityObject.Reregister();
                return instance;
            }
        }

        private static Object CloneLoose(Object original)
        {
            var copy = (Object)NewInstance(original.GetType());
            CopyFields(original, copy, original.GetType(), new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance), 0);
            copy.name = original.name + "(Clone)";
            copy.hideFlags = original.hideFlags;
            return copy;
        }

        private static void CopyComponent(Component src, Component dst, Dictionary<Object, Object> map)
        {
            dst.hideFlags = src.hideFlags;
            if (src is Behaviour srcBehaviour) ((Behaviour)dst).m_Enabled = srcBehaviour.m_Enabled;
            if (src is Transform srcTransform)
            {
                var dstTransform = (Transform)dst;
                dstTransform.m_LocalPosition = srcTransform.m_LocalPosition;
                dstTransform.m_LocalRotation = srcTransform.m_LocalRotation;
                dstTransform.m_LocalScale = srcTransform.m_LocalScale;
            }
            CopyFields(src, dst, src.GetType(), map, 0);
        }

        private static bool IsEngineBase(Type t) =>
            t == typeof(Object) || t == typeof(Component) || t == typeof(Behaviour) || t == typeof(MonoBehaviour)
            || t == typeof(Transform) || t == typeof(GameObject) || t == typeof(ScriptableObject);

        private static void CopyFields(object src, object dst, Type type, Dictionary<Object, Object> map, int depth)
        {
            for (Type t = type; t != null && t != typeof(object) && !IsEngineBase(t); t = t.BaseType)
            {
                bool native = t.Assembly == s_Stubs;
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) continue;
                    if (!native && !IsSerialized(f)) continue;
                    object value = f.GetValue(src);
                    object fresh = f.GetValue(dst);
                    object copied = CopyValue(value, fresh, native, map, depth);
                    if (f.IsInitOnly)
                    {
                        // A readonly collection keeps its own instance; its contents are copied in.
                        if (fresh is IList freshList && !(fresh is Array) && value is IList valueList && !ReferenceEquals(freshList, valueList))
                        {
                            freshList.Clear();
                            foreach (object item in valueList) freshList.Add(Remap(item, map));
                        }
                        continue;
                    }
                    f.SetValue(dst, copied);
                }
            }
        }

        private static bool IsSerialized(FieldInfo f)
        {
            if (f.IsInitOnly || f.IsLiteral || f.IsNotSerialized) return false;
            if (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null) return false;
            return IsSerializableType(f.FieldType, 0);
        }

        private static bool IsSerializableType(Type t, int depth)
        {
            if (depth > 2) return false;
            if (t.IsPrimitive || t.IsEnum || t == typeof(string)) return true;
            if (typeof(Object).IsAssignableFrom(t)) return true;
            if (t.IsArray) return t.GetArrayRank() == 1 && IsSerializableType(t.GetElementType(), depth + 1);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializableType(t.GetGenericArguments()[0], depth + 1);
            if (t.IsInterface || t.IsAbstract || t.IsGenericTypeDefinition) return false;
            if (t.Assembly == s_Stubs && t.IsValueType) return true;
            return t.IsSerializable && !typeof(IDictionary).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System", StringComparison.Ordinal);
        }

        private static object Remap(object value, Dictionary<Object, Object> map) =>
            value is Object o && map.TryGetValue(o, out Object mapped) ? mapped : value;

        private static object CopyValue(object value, object fresh, bool native, Dictionary<Object, Object> map, int depth)
        {
            // For fields declared in other assemblies, a null value stays null here, whereas
            // Unity's serializer replaces a null field of a serializable custom class with a new
            // default instance.
            if (value == null) return native ? fresh == null ? null : value : null;
            if (value is Object) return Remap(value, map);
            Type valueType = value.GetType();
            if (valueType.IsValueType || value is string) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(valueType.GetElementType(), array.Length);
                for (int i = 0; i < array.Length; i++) copy.SetValue(CopyElement(array.GetValue(i), native, map, depth), i);
                return copy;
            }
            if (valueType.IsGenericType && valueType.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(valueType);
                foreach (object item in (IList)value) list.Add(CopyElement(item, native, map, depth));
                return list;
            }
            if (native)
            {
                // Other state of the stand-in's own types: a fresh instance from the constructor wins over sharing.
                return fresh ?? value;
            }
            // Plain nested objects at depth 8 or deeper come back as null here, while Unity's
            // serializer allows nesting up to depth 10.
            if (depth >= 8) return null;
            object nested = NewInstanceOrNull(valueType);
            if (nested == null) return value;
            CopyFields(value, nested, valueType, map, depth + 1);
            return nested;
        }

        private static object CopyElement(object item, bool native, Dictionary<Object, Object> map, int depth)
        {
            if (item == null || item is Object || item is string || item.GetType().IsValueType) return Remap(item, map);
            return CopyValue(item, null, native, map, depth + 1);
        }

        private static object NewInstanceOrNull(Type t)
        {
            try
            {
                return Activator.CreateInstance(t, nonPublic: true);
            }
            catch (MissingMethodException)
            {
                return null;
            }
        }
    }
}
