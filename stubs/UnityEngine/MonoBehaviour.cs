// Stand-in for UnityEngine.MonoBehaviour (Unity engine): script base; its messages are called by the stand-in's loop.
namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
    }
}
