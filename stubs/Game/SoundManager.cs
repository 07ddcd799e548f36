// Stand-in for the game's SoundManager (Assembly-CSharp): the diegetic audio mixer and its snapshots.
using Unity.Netcode;
using UnityEngine.Audio;

public class SoundManager : NetworkBehaviour
{
    public static SoundManager Instance { get; private set; }

    public AudioMixer diageticMixer;
    public int currentMixerSnapshotID;

    private void Awake()
    {
        Instance = this;
    }

    public void SetDiageticMixerSnapshot(int snapshotID = 0, float transitionTime = 1f)
    {
        if (currentMixerSnapshotID == snapshotID)
        {
            return;
        }
        // Only the ID is stored, while the game also blends the mixer to that snapshot.
        currentMixerSnapshotID = snapshotID;
    }

    public override void OnDestroy()
    {
        if (Instance == this)
        {
            Instance = null;
        }
        base.OnDestroy();
    }
}
