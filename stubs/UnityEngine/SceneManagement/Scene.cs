// Stand-in for UnityEngine.SceneManagement.Scene and SceneManager (Unity engine): one loaded scene plus DontDestroyOnLoad.
namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private int m_Handle;

        internal Scene(int handle) { m_Handle = handle; }

        internal static Scene DontDestroyOnLoadScene => new Scene(2);

        public int handle => m_Handle;

        public string name => m_Handle == 1 ? "SampleScene" : m_Handle == 2 ? "DontDestroyOnLoad" : null;

        public bool IsValid() => m_Handle != 0;

        public static bool operator ==(Scene lhs, Scene rhs) => lhs.m_Handle == rhs.m_Handle;
        public static bool operator !=(Scene lhs, Scene rhs) => lhs.m_Handle != rhs.m_Handle;

        public override bool Equals(object other) => other is Scene s && s.m_Handle == m_Handle;
        public override int GetHashCode() => m_Handle;
    }

    public static class SceneManager
    {
        /// <summary>
        /// Always the same fixed scene; Unity returns whichever scene is currently active.
        /// </summary>
        public static Scene GetActiveScene() => new Scene(1);
    }
}
