// Stand-in for UnityEngine.Material, MaterialPropertyBlock and Shader (Unity engine): property values kept by id.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Property values by Shader.PropertyToID id (shared by Material and MaterialPropertyBlock).</summary>
    internal sealed class StandInProperties
    {
        public readonly Dictionary<int, object> Values = new Dictionary<int, object>();

        public T Get<T>(int id, T fallback) => Values.TryGetValue(id, out object value) && value is T typed ? typed : fallback;

        public void CopyFrom(StandInProperties other)
        {
            Values.Clear();
            foreach (KeyValuePair<int, object> pair in other.Values) Values[pair.Key] = pair.Value;
        }
    }

    public class Material : Object
    {
        private static readonly int ColorId = Shader.PropertyToID("_Color");

        internal readonly StandInProperties Properties = new StandInProperties();
        private readonly Dictionary<int, Vector2> _scales = new Dictionary<int, Vector2>();
        private readonly Dictionary<int, Vector2> _offsets = new Dictionary<int, Vector2>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : string.Empty;
        }

        public Material(Material source)
        {
            if (source == null) throw new System.ArgumentNullException(nameof(source));
            shader = source.shader;
            name = source.name;
            Properties.CopyFrom(source.Properties);
            foreach (KeyValuePair<int, Vector2> pair in source._scales) _scales[pair.Key] = pair.Value;
            foreach (KeyValuePair<int, Vector2> pair in source._offsets) _offsets[pair.Key] = pair.Value;
        }

        public Shader shader { get; set; }

        public Color color
        {
            get => Properties.Get(ColorId, Color.white);
            set => SetColor(ColorId, value);
        }

        // The stand-in's shader has the properties given a value (a bundle's .mat line names them; set ones count too).
        public bool HasProperty(int nameID) => Properties.Values.ContainsKey(nameID) || _scales.ContainsKey(nameID) || _offsets.ContainsKey(nameID);
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));

        public void SetFloat(int nameID, float value) => Properties.Values[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);

        public void SetColor(int nameID, Color value) => Properties.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => Properties.Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);

        public void SetTexture(int nameID, Texture value) => Properties.Values[nameID] = value;
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public Texture GetTexture(int nameID) => Properties.Get<Texture>(nameID, null);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));

        public void SetTextureScale(int nameID, Vector2 value) => _scales[nameID] = value;
        public void SetTextureScale(string name, Vector2 value) => SetTextureScale(Shader.PropertyToID(name), value);

        public void SetTextureOffset(int nameID, Vector2 value) => _offsets[nameID] = value;
        public void SetTextureOffset(string name, Vector2 value) => SetTextureOffset(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly StandInProperties Properties = new StandInProperties();

        public void Clear() => Properties.Values.Clear();

        internal void CopyFrom(MaterialPropertyBlock other) => Properties.CopyFrom(other.Properties);

        public void SetColor(int nameID, Color value) => Properties.Values[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public void SetVector(int nameID, Vector4 value) => Properties.Values[nameID] = value;
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> Ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> Found = new Dictionary<string, Shader>();

        private Shader()
        {
        }

        /// <summary>A stable id per property name for the whole run.</summary>
        public static int PropertyToID(string name)
        {
            lock (Ids)
            {
                if (!Ids.TryGetValue(name ?? string.Empty, out int id))
                {
                    id = Ids.Count + 1;
                    Ids[name ?? string.Empty] = id;
                }
                return id;
            }
        }

        /// <summary>Every shader name is known to the stand-in: one shader object per name.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (Found)
            {
                // Any non-empty name makes a shader here, unlike Unity, where Find gives null when
                // no shader of that name is loaded or included.
                if (!Found.TryGetValue(name, out Shader shader) || shader == null)
                {
                    shader = new Shader { name = name };
                    Found[name] = shader;
                }
                return shader;
            }
        }
    }
}
