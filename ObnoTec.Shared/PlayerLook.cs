using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// Camera checks for code that poses a player's view, on top of the pure HeldViewMath.
    /// </summary>
    internal static class PlayerLook
    {
        /// <summary>
        /// True when the camera's local position has moved more than HeldViewMath allows since it
        /// was sampled, meaning something else placed the camera this frame.
        /// </summary>
        internal static bool CameraMovedByAnotherOwner(Transform camera, Vector3 sampledLocalPosition)
        {
            if (camera == null)
            {
                return false;
            }

            Vector3 moved = camera.localPosition - sampledLocalPosition;
            return HeldViewMath.CameraMovedByAnotherOwner(moved.x, moved.y, moved.z);
        }
    }
}
