// Stand-in for the game's ScanNodeProperties (Assembly-CSharp): what the player's scanner shows for an object.
using UnityEngine;

public class ScanNodeProperties : MonoBehaviour
{
    public int maxRange = 7;
    public int minRange = 1;
    public bool requiresLineOfSight = true;
    public string headerText;
    public string subText;
    public int scrapValue;
    public int creatureScanID = -1;
    public int nodeType;
}
