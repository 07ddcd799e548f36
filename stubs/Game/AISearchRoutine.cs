// Stand-in for the game's AISearchRoutine (Assembly-CSharp): the state of an enemy's roaming search.
using System;
using System.Collections.Generic;
using UnityEngine;

[Serializable]
public class AISearchRoutine
{
    public List<GameObject> unsearchedNodes = new List<GameObject>();
    public GameObject currentTargetNode;
    public GameObject nextTargetNode;
    public bool choseTargetNode;
    public Vector3 currentSearchStartPosition;
    public bool loopSearch = true;
    public int timesFinishingSearch;
    public int nodesEliminatedInCurrentSearch;
    public bool inProgress;
    public bool calculatingNodeInSearch;
    public float searchWidth = 200f;
    public float searchPrecision = 5f;
}
