// Stand-in for the game's MineshaftElevatorController (Assembly-CSharp): the mineshaft interior's elevator (absent in the example dungeon).
using Unity.Netcode;
using UnityEngine;

public class MineshaftElevatorController : NetworkBehaviour
{
    public Collider elevatorBounds;
}
