// Stand-in for the game's WalkieTalkie (Assembly-CSharp): only the static one-shot transmission the plug-ins call.
using UnityEngine;

public class WalkieTalkie : GrabbableObject
{
    public static int TransmittedOneShots;

    public static void TransmitOneShotAudio(AudioSource audioSource, AudioClip clip, float vol = 1f)
    {
        // No walkie-talkie is switched on in the stand-in world; the call is counted and nothing is heard.
        if (audioSource != null && clip != null)
        {
            TransmittedOneShots++;
        }
    }
}
