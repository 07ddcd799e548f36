// Stand-in for UnityEngine.Application (Unity engine): a running player.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;
    }
}
