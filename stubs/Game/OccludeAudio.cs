// Stand-in for the game's OccludeAudio (Assembly-CSharp): per-source occlusion settings (kept, no filtering here).
using UnityEngine;

public class OccludeAudio : MonoBehaviour
{
    public bool useReverb;
    public bool overridingLowPass;
}
