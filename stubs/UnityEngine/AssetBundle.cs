// Stand-in for UnityEngine.AssetBundle (Unity engine): loads the placeholder text bundles (prefab templates and blank audio/texture/material assets).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace UnityEngine
{
    // Format (one asset path a line; a prefab's children indented two spaces a level):
    //   Assets/X/Prefabs/Thing.prefab: NetworkObject, CapsuleCollider(height=2, radius=0.5)
    //     Child: BoxCollider(isTrigger=true, center=(0,1,0)), Transform(localPosition=(0,1.6,0))
    //   Assets/X/Audio/clip.wav
    //   Assets/X/Materials/Glow.mat: _UnlitColor
    // Components are found by simple type name in the loaded assemblies; Name(member=value) sets fields or
    // properties by name; a value naming an asset (Mesh, Material...) gives that asset of this bundle or a blank
    // one of that name; a value naming a Transform/GameObject/component is looked up by object name in the same
    // prefab; arrays are written [a, b]; Matrix4x4 "identity"; Bounds ((cx,cy,cz),(sx,sy,sz)).
    // A bare member=value among a prefab object's components sets the object's own member: layer=19.
    // Audio, texture, material and .mesh paths load as blank assets named after the file.
    public sealed class AssetBundle : Object
    {
        private static readonly Dictionary<string, AssetBundle> s_Loaded = new Dictionary<string, AssetBundle>(StringComparer.OrdinalIgnoreCase);

        private readonly List<KeyValuePair<string, Object>> m_Assets = new List<KeyValuePair<string, Object>>();
        private readonly Dictionary<string, Object> m_Implicit = new Dictionary<string, Object>();
        private string m_Path;

        private AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                Debug.LogError("Unable to open archive file: " + path);
                return null;
            }
            string full = Path.GetFullPath(path);
            // Loading the same file again gives the bundle already loaded (Unity would refuse with null).
            if (s_Loaded.TryGetValue(full, out AssetBundle already) && already) return already;
            var bundle = new AssetBundle { m_Path = full, name = Path.GetFileName(full) };
            bundle.Parse(File.ReadAllLines(full));
            s_Loaded[full] = bundle;
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));

        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));

        public Object LoadAsset(string name, Type type)
        {
            if (name == null) throw new ArgumentNullException(nameof(name));
            foreach (KeyValuePair<string, Object> pair in m_Assets)
            {
                if (!Matches(pair.Key, name)) continue;
                Object asset = pair.Value;
                if (!asset) continue;
                if (type.IsInstanceOfType(asset)) return asset;
                if (asset is GameObject go && typeof(Component).IsAssignableFrom(type)) return go.GetComponent(type);
            }
            return null;
        }

        public bool Contains(string name)
        {
            foreach (KeyValuePair<string, Object> pair in m_Assets)
            {
                if (Matches(pair.Key, name)) return true;
            }
            return false;
        }

        public Object[] LoadAllAssets() => LoadAllAssets<Object>();

        public T[] LoadAllAssets<T>() where T : Object
        {
            var list = new List<T>();
            foreach (KeyValuePair<string, Object> pair in m_Assets)
            {
                if (pair.Value is T t && t) list.Add(t);
            }
            return list.ToArray();
        }

        // Full path, file name, or file name without extension; letter case ignored.
        private static bool Matches(string path, string name)
        {
            if (string.Equals(path, name, StringComparison.OrdinalIgnoreCase)) return true;
            string file = Path.GetFileName(path);
            return string.Equals(file, name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(Path.GetFileNameWithoutExtension(path), name, StringComparison.OrdinalIgnoreCase);
        }

        // ---- parsing ------------------------------------------------------------------------

        private void Parse(string[] lines)
        {
            var stack = new List<GameObject>();
            var pending = new List<(Component target, string member, string value)>();
            foreach (string raw in lines)
            {
                string line = raw.TrimEnd();
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#", StringComparison.Ordinal)) continue;
                int spaces = line.Length - line.TrimStart(' ').Length;
                // Depth counts whole pairs of spaces, so three spaces is depth 1 and five is depth
                // 2, and tabs count for nothing.
                int depth = spaces / 2;
                string body = line.Trim();
                int colon = body.IndexOf(':');
                string head = colon < 0 ? body : body.Substring(0, colon).Trim();
                string rest = colon < 0 ? "" : body.Substring(colon + 1).Trim();

                if (depth == 0)
                {
                    stack.Clear();
                    Object asset = CreateAsset(head, rest, stack, pending);
                    if ((object)asset != null) m_Assets.Add(new KeyValuePair<string, Object>(head, asset));
                    continue;
                }
                // A line more than one level below the last open object is logged and dropped.
                if (depth > stack.Count)
                {
                    Debug.LogWarning("Bundle " + m_Path + ": line indented too deep: " + body);
                    continue;
                }
                // Closes deeper objects first, so stack[depth - 1] is the parent: after Root, A at
                // depth 1 and B at depth 2, a depth 1 line C trims the stack back to Root and
                // nests under it.
                stack.RemoveRange(depth, stack.Count - depth);
                var child = new GameObject(head);
                child.transform.SetParent(stack[depth - 1].transform, false);
                AddComponents(child, rest, pending);
                stack.Add(child);
            }
            // Asset references are resolved once every asset of the bundle exists.
            foreach ((Component target, string member, string value) in pending) SetMember(target, member, value);
            m_Root = null;
        }

        private Object CreateAsset(string path, string rest, List<GameObject> stack, List<(Component, string, string)> pending)
        {
            string ext = Path.GetExtension(path).ToLowerInvariant();
            string name = Path.GetFileNameWithoutExtension(path);
            switch (ext)
            {
                case ".prefab":
                {
                    var root = new GameObject(name);
                    root.m_IsAsset = true;
                    AddComponents(root, rest, pending);
                    stack.Add(root);
                    return root;
                }
                case ".wav":
                case ".ogg":
                case ".mp3":
                case ".aif":
                case ".aiff":
                {
                    // Every audio path becomes a clip of 44100 samples, one channel at 44100 Hz,
                    // so one second long, whatever the file holds; a real bundle's clip has the
                    // recorded length.
                    AudioClip clip = AudioClip.Create(name, 44100, 1, 44100, false);
                    ApplyAssetSettings(clip, rest);
                    return clip;
                }
                case ".png":
                case ".jpg":
                case ".jpeg":
                case ".tga":
                case ".psd":
                case ".exr":
                {
                    // Every image path becomes a 4 by 4 texture whatever its size; a real bundle
                    // keeps the imported size.
                    var texture = new Texture2D(4, 4) { name = name };
                    ApplyAssetSettings(texture, rest);
                    return texture;
                }
                case ".mesh":
                {
                    Mesh mesh = Blank<Mesh>(name);
                    ApplyAssetSettings(mesh, rest);
                    return mesh;
                }
                case ".mat":
                {
                    // The material gets whatever Shader.Find("Standard") gives, where a real
                    // material keeps the shader it was saved with.
                    Material material = Blank<Material>(name);
                    ApplyAssetSettings(material, rest);
                    return material;
                }
                default:
                    Debug.LogWarning("Bundle " + m_Path + ": no placeholder for asset type of " + path);
                    return null;
            }
        }

        // "member=value" pairs set members; a bare name on a material gives it that colour property.
        private void ApplyAssetSettings(Object asset, string rest)
        {
            foreach (string part in SplitTop(rest))
            {
                int eq = part.IndexOf('=');
                if (eq > 0)
                {
                    SetMember(asset, part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim());
                }
                else if (asset is Material material)
                {
                    material.SetColor(part.Trim(), Color.white);
                }
            }
        }

        private void AddComponents(GameObject go, string rest, List<(Component, string, string)> pending)
        {
            foreach (string part in SplitTop(rest))
            {
                int open = part.IndexOf('(');
                int set = part.IndexOf('=');
                if (set > 0 && open < 0)
                {
                    SetMember(go, part.Substring(0, set).Trim(), part.Substring(set + 1).Trim());
                    continue;
                }
                string typeName = (open < 0 ? part : part.Substring(0, open)).Trim();
                Type type = FindComponentType(typeName);
                if (type == null)
                {
                    Debug.LogWarning("Bundle " + m_Path + ": no component type named " + typeName + " (on " + go.name + ")");
                    continue;
                }
                Component component = typeof(Transform).IsAssignableFrom(type) ? go.transform : go.AddComponent(type);
                if (open < 0) continue;
                int close = part.LastIndexOf(')');
                string args = part.Substring(open + 1, (close > open ? close : part.Length) - open - 1);
                foreach (string assignment in SplitTop(args))
                {
                    int eq = assignment.IndexOf('=');
                    if (eq <= 0) continue;
                    string member = assignment.Substring(0, eq).Trim();
                    string value = assignment.Substring(eq + 1).Trim();
                    Type memberType = MemberType(component.GetType(), member);
                    if (memberType != null && (typeof(Object).IsAssignableFrom(memberType) || memberType.IsArray)) pending.Add((component, member, value));
                    else SetMember(component, member, value);
                }
            }
        }

        // Splits on commas outside parentheses.
        private static List<string> SplitTop(string text)
        {
            var parts = new List<string>();
            int depth = 0, start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                char ch = text[i];
                if (ch == '(' || ch == '[') depth++;
                else if (ch == ')' || ch == ']') depth--;
                else if (ch == ',' && depth == 0)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            parts.RemoveAll(p => p.Trim().Length == 0);
            for (int i = 0; i < parts.Count; i++) parts[i] = parts[i].Trim();
            return parts;
        }

        private static readonly Dictionary<string, Type> s_Types = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        // Simple type name across the loaded assemblies; the stand-in's own types first, exact case before any case.
        private static Type FindComponentType(string name)
        {
            lock (s_Types)
            {
                if (s_Types.TryGetValue(name, out Type cached)) return cached;
                Type best = null;
                int bestRank = int.MaxValue;
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    Type[] types;
                    try { types = assembly.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types; }
                    foreach (Type t in types)
                    {
                        if (t == null || !typeof(Component).IsAssignableFrom(t) || t.IsAbstract) continue;
                        if (!string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase)) continue;
                        int rank = (t.Name == name ? 0 : 2) + (assembly == typeof(Object).Assembly ? 0 : 1);
                        if (rank < bestRank)
                        {
                            best = t;
                            bestRank = rank;
                        }
                    }
                }
                if (best != null) s_Types[name] = best;
                return best;
            }
        }

        private const BindingFlags MemberFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.IgnoreCase;

        private static Type MemberType(Type type, string member)
        {
            for (Type t = type; t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(member, MemberFlags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite) return p.PropertyType;
                FieldInfo f = t.GetField(member, MemberFlags | BindingFlags.DeclaredOnly);
                if (f != null) return f.FieldType;
            }
            return null;
        }

        // The prefab whose deferred members are being set (for references by object name).
        private GameObject m_Root;

        private void SetMember(object target, string member, string text)
        {
            // References to objects and components are looked up under this owner's root, so a
            // name resolves only within the same prefab.
            if (target is Component owner) m_Root = owner.transform.root.gameObject;
            for (Type t = target.GetType(); t != null; t = t.BaseType)
            {
                PropertyInfo p = t.GetProperty(member, MemberFlags | BindingFlags.DeclaredOnly);
                if (p != null && p.CanWrite && p.GetIndexParameters().Length == 0)
                {
                    p.SetValue(target, ParseValue(p.PropertyType, text));
                    return;
                }
                FieldInfo f = t.GetField(member, MemberFlags | BindingFlags.DeclaredOnly);
                if (f != null)
                {
                    f.SetValue(target, ParseValue(f.FieldType, text));
                    return;
                }
            }
            Debug.LogWarning("Bundle " + m_Path + ": " + target.GetType().Name + " has no settable member " + member);
        }

        private object ParseValue(Type type, string text)
        {
            text = text.Trim();
            if (text.Length >= 2 && text[0] == '"' && text[text.Length - 1] == '"') text = text.Substring(1, text.Length - 2);
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            if (type == typeof(float)) return float.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(double)) return double.Parse(text, CultureInfo.InvariantCulture);
            if (type == typeof(int)) return int.Parse(text, CultureInfo.InvariantCulture);
            if (type.IsPrimitive) return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
            if (type == typeof(Vector2)) { float[] v = Floats(text, 2); return new Vector2(v[0], v[1]); }
            if (type == typeof(Vector3)) { float[] v = Floats(text, 3); return new Vector3(v[0], v[1], v[2]); }
            if (type == typeof(Vector4)) { float[] v = Floats(text, 4); return new Vector4(v[0], v[1], v[2], v[3]); }
            // A missing alpha fills with 1, so (1,0,0) gives opaque red.
            if (type == typeof(Color)) { float[] v = Floats(text, 4, 1f); return new Color(v[0], v[1], v[2], v[3]); }
            if (type == typeof(Quaternion))
            {
                float[] v = Floats(text, 4, float.NaN);
                // Three numbers read as Euler angles in degrees and four as x, y, z, w, so
                // (0,90,0) turns 90 degrees about y.
                return float.IsNaN(v[3]) ? Quaternion.Euler(v[0], v[1], v[2]) : new Quaternion(v[0], v[1], v[2], v[3]);
            }
            if (type.IsArray)
            {
                Type element = type.GetElementType();
                List<string> items = SplitTop(text.Trim().TrimStart('[').TrimEnd(']'));
                var array = Array.CreateInstance(element, items.Count);
                for (int i = 0; i < items.Count; i++) array.SetValue(ParseValue(element, items[i]), i);
                return array;
            }
            if (type == typeof(Matrix4x4))
            {
                if (string.Equals(text, "identity", StringComparison.OrdinalIgnoreCase)) return Matrix4x4.identity;
                float[] v = Floats(text, 16);
                var m = new Matrix4x4();
                // Sixteen numbers fill row by row: the fifth lands in m[1,0].
                for (int i = 0; i < 16; i++) m[i / 4, i % 4] = v[i];
                return m;
            }
            if (type == typeof(Bounds))
            {
                List<string> pair = SplitTop(text.Trim().Substring(1, text.Trim().Length - 2));
                return new Bounds((Vector3)ParseValue(typeof(Vector3), pair[0]), (Vector3)ParseValue(typeof(Vector3), pair[1]));
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                if (text.Length == 0 || string.Equals(text, "null", StringComparison.OrdinalIgnoreCase)) return null;
                if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
                {
                    Transform named = (object)m_Root == null ? null : FindByName(m_Root.transform, text);
                    if ((object)named == null)
                    {
                        Debug.LogWarning("Bundle " + m_Path + ": no object named " + text + " in " + (m_Root?.name ?? "this asset"));
                        return null;
                    }
                    return type == typeof(GameObject) ? named.gameObject : named.GetComponent(type);
                }
                Object found = LoadAsset(text, type);
                if ((object)found != null) return found;
                // A referenced asset the bundle does not list: one blank per name and type, not listed as an asset.
                string key = type.FullName + "/" + text.ToLowerInvariant();
                if (!m_Implicit.TryGetValue(key, out Object blank))
                {
                    blank = BlankOf(type, text);
                    m_Implicit[key] = blank;
                }
                return blank;
            }
            throw new FormatException("Bundle " + m_Path + ": cannot read a " + type.Name + " from '" + text + "'");
        }

        private static Transform FindByName(Transform root, string name)
        {
            // Searches depth-first from the root itself, so with two objects of one name the one
            // met first wins.
            if (root.name == name) return root;
            foreach (Transform child in root.m_Children)
            {
                Transform found = FindByName(child, name);
                if ((object)found != null) return found;
            }
            return null;
        }

        private static float[] Floats(string text, int count, float fill = 0f)
        {
            string[] parts = text.Trim('(', ')', ' ').Split(',');
            var values = new float[count];
            for (int i = 0; i < count; i++)
            {
                values[i] = i < parts.Length && parts[i].Trim().Length > 0
                    ? float.Parse(parts[i].Trim(), CultureInfo.InvariantCulture)
                    : fill;
            }
            return values;
        }

        private static T Blank<T>(string name) where T : Object => (T)BlankOf(typeof(T), name);

        // A blank asset of a given type and name.
        private static Object BlankOf(Type type, string name)
        {
            Object asset;
            if (type == typeof(AudioClip)) asset = AudioClip.Create(name, 44100, 1, 44100, false);
            else if (type == typeof(Texture2D) || type == typeof(Texture)) asset = new Texture2D(4, 4);
            else if (type == typeof(Material)) asset = new Material(Shader.Find("Standard"));
            else if (type == typeof(GameObject)) return null;
            else if (typeof(Component).IsAssignableFrom(type)) return null;
            else
            {
                try { asset = (Object)Activator.CreateInstance(type, nonPublic: true); }
                catch (MissingMethodException) { return null; }
            }
            asset.name = name;
            return asset;
        }
    }
}
