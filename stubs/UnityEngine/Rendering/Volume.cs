// Stand-in for UnityEngine.Rendering.Volume (SRP core): keeps its settings and profile; no post-processing is run.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;

        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public float blendDistance { get; set; }
        public VolumeProfile sharedProfile { get; set; }

        /// <summary>Unity gives this volume its own copy of the shared profile on first use.</summary>
        public VolumeProfile profile
        {
            get
            {
                if (_profile == null)
                {
                    _profile = ScriptableObject.CreateInstance<VolumeProfile>();
                    if (sharedProfile != null)
                    {
                        _profile.name = sharedProfile.name + " (Instance)";
                        foreach (VolumeComponent component in sharedProfile.components)
                        {
                            _profile.components.Add(component);
                        }
                    }
                }
                return _profile;
            }
            set => _profile = value;
        }

        public bool HasInstantiatedProfile() => _profile != null;
    }
}
