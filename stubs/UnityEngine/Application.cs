// Stand-in for UnityEngine.Application (Unity engine): a running player.
namespace UnityEngine
{
    public static class Application
    {
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static string unityVersion => "2022.3.9f1";
    }
}
