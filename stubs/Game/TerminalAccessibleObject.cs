// Stand-in for the game's TerminalAccessibleObject (Assembly-CSharp): a facility object the ship terminal controls (big doors).
using Unity.Netcode;
using UnityEngine;

public class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
}
