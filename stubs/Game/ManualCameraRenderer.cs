// Stand-in for the game's ManualCameraRenderer (Assembly-CSharp): the ship's map monitor.
using Unity.Netcode;
using UnityEngine;

public class ManualCameraRenderer : NetworkBehaviour
{
    public Camera cam;
    public MeshRenderer mesh;
    public int materialIndex = 1;
    public bool currentCameraDisabled;
}
