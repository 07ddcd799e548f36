// Stand-in for the game's EnemyAICollisionDetect (Assembly-CSharp): an enemy's touch trigger, forwarding player/enemy contacts to its EnemyAI.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyAICollisionDetect : MonoBehaviour
{
    public EnemyAI mainScript;
    public bool canCollideWithEnemies;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerStay(Collider other)
    {
        if (mainScript == null || other == null)
        {
            return;
        }
        if (other.CompareTag("Player"))
        {
            mainScript.OnCollideWithPlayer(other);
            return;
        }
        if (canCollideWithEnemies && other.CompareTag("Enemy"))
        {
            EnemyAICollisionDetect detect = other.gameObject.GetComponent<EnemyAICollisionDetect>();
            if (detect != null && detect.mainScript != mainScript)
            {
                mainScript.OnCollideWithEnemy(other, detect.mainScript);
            }
        }
    }
}
