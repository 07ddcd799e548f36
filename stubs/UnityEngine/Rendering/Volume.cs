// Stand-in for UnityEngine.Rendering.Volume (SRP core): keeps its settings and shared profile; no post-processing is run.
namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public bool isGlobal { get; set; } = true;
        public float priority { get; set; }
        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }
    }
}
