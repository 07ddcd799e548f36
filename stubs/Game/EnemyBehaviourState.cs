// Stand-in for the game's EnemyBehaviourState (Assembly-CSharp): one named AI state with its animator cue.
using System;
using UnityEngine;

[Serializable]
public class EnemyBehaviourState
{
    public string name;
    public bool playOneShotSFX;
    public AudioClip SFXClip;
    public bool playOneShotVoice;
    public AudioClip VoiceClip;
    public bool boolValue;
    public bool IsAnimTrigger;
    public string parameterString;
}
