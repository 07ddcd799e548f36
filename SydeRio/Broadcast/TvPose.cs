/*
 * Holds a position and a yaw angle together as one immutable value.
 */
using UnityEngine;

namespace SydeRio.Broadcast
{
    internal readonly struct TvPose
    {
        public readonly Vector3 Position;
        public readonly float Yaw;

        public TvPose(Vector3 position, float yaw)
        {
            Position = position;
            Yaw = yaw;
        }
    }
}
