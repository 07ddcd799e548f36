namespace ObnoTec.Shared
{
    /// <summary>
    /// Pure held-view degree math. Unity side effects stay at the call site, so the camera
    /// window and stale-payload fallback are testable without a Unity runtime.
    /// </summary>
    internal static class HeldViewMath
    {
        public const float CameraUpMin = -80f;
        public const float CameraUpMax = 60f;
        public const float StaleSentLookMargin = 90f;
        public const float ExternalCameraMoveMetres = 0.5f;

        /// <summary>
        /// True once the viewing seat's player has moved more than half a metre between two
        /// pulses, meaning another authority owns the position and may legitimately rewrite
        /// view yaw. Non-finite displacements never count as such a move.
        /// </summary>
        public static bool CameraMovedByAnotherOwner(float dx, float dy, float dz)
        {
            // Infinity would pass the comparison below, so non-finite input is rejected first.
            if (!IsFinite(dx) || !IsFinite(dy) || !IsFinite(dz))
            {
                return false;
            }

            // The comparison is squared to avoid a square root: (0.3, 0, 0.45) gives 0.2925 >
            // 0.25, which counts as a move. Exactly 0.5 metres does not.
            return (dx * dx + dy * dy + dz * dz) > ExternalCameraMoveMetres * ExternalCameraMoveMetres;
        }

        /// <summary>
        /// Converts an up-positive held pitch to local eulerAngles.x, preserving vanilla's
        /// local-camera sign: up is negative and down is positive. The result is clamped to
        /// <see cref="CameraUpMin"/>..<see cref="CameraUpMax"/>.
        /// </summary>
        public static float CameraUpForHeldPitch(float pitchUpDegrees)
        {
            // Pitch 30 up gives -30. 90 up gives -90, clamped to -80. 70 down (-70) gives 70,
            // clamped to 60.
            float cameraUp = -pitchUpDegrees;
            if (cameraUp < CameraUpMin)
            {
                return CameraUpMin;
            }

            return cameraUp > CameraUpMax ? CameraUpMax : cameraUp;
        }

        /// <summary>
        /// Fallback for a stale sent yaw: the expected camera angle offset by
        /// <see cref="StaleSentLookMargin"/>. A non-finite result falls back to the margin
        /// itself rather than to zero.
        /// </summary>
        public static float StaleSentCameraUp(float previousYRot, float cameraUp, float bodyWorldYaw)
        {
            // previousYRot 10, cameraUp 20 and bodyWorldYaw 30 give expected 40 and a result of
            // 130.
            float expected = cameraUp + bodyWorldYaw - previousYRot;
            float overshoot = expected + StaleSentLookMargin;
            return IsFinite(overshoot) ? overshoot : StaleSentLookMargin;
        }

        private static bool IsFinite(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value);
        }
    }
}
