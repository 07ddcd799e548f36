// Stand-in for UnityEngine.Camera (Unity engine): renders nothing; Camera.main finds the enabled camera tagged MainCamera.
namespace UnityEngine
{
    public class Camera : Behaviour
    {
        /// <summary>The first enabled camera on an active object tagged "MainCamera", as Unity answers.</summary>
        public static Camera main
        {
            get
            {
                foreach (Camera camera in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (camera != null && camera.isActiveAndEnabled && camera.gameObject.tag == "MainCamera") return camera;
                }
                return null;
            }
        }
    }
}
