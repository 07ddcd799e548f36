/*
 * Pure geometry and filter helpers for where the body may stand around a viewer and whether
 * someone is looking at it. The public tables hold distances and yaw angles that callers can pair;
 * NightmareCandidateOffset turns one pair into a horizontal offset, and CheckNightmare or
 * CheckSighting grade the finished candidate against fixed limits. IsLookingDirectlyAt compares
 * the eye's forward vector with the direction to the head through a cosine threshold.
 */
using System;
using UnityEngine;

namespace RalraTec
{
    internal static class BoiledOneHauntPlacement
    {
        /// <summary>
        /// Rejects near-zero vectors and slightly widens the inclusive look boundary against
        /// rounding.
        /// </summary>
        private const double CosineTolerance = 0.000001;

        internal static readonly float[] NightmareDistances = new float[] { 5f, 3.8f, 6.5f, 3f, 8f, 9f, 2.5f };
        internal static readonly float[] SightingDistances = new float[] { 8.5f, 7f, 10f, 6f, 11.5f, 5f, 3.8f, 3f };
        /// <summary>
        /// Degrees, alternating sign outward from 0 and ending at 180, directly behind; negative
        /// lies to the left per NightmareCandidateOffset.
        /// </summary>
        internal static readonly float[] NightmareAnglesDegrees = new float[]
        {
            0f, 12f, -12f, 25f, -25f, 38f, -38f, 50f, -50f, 70f, -70f, 95f, -95f, 125f, -125f, 155f, -155f, 180f
        };
        internal static readonly float[] SightingAnglesDegrees = new float[]
        {
            0f, 15f, -15f, 30f, -30f, 45f, -45f, 65f, -65f, 95f, -95f, 130f, -130f, 160f, -160f, 180f
        };

        /// <summary>
        /// cos 28° is about 0.883; a look whose cosine reaches it counts as direct.
        /// </summary>
        private static readonly double DirectLookLimitCosine = Math.Cos(28.0 * Math.PI / 180.0);

        /// <summary>
        /// Rotates the horizontal view direction by the given yaw angle and scales it to the given
        /// distance; negative angles lie to the viewer's left. Returns false for a degenerate view
        /// direction or a non-positive distance.
        /// </summary>
        public static bool NightmareCandidateOffset(float viewX, float viewZ, float distance, float angleDegrees,
                                                    out float offsetX, out float offsetZ)
        {
            // Only X and Z are used, so the view's pitch is ignored and the offset lies flat.
            double length = Math.Sqrt((double)viewX * viewX + (double)viewZ * viewZ);
            if (length <= CosineTolerance || distance <= 0f)
            {
                offsetX = 0f;
                offsetZ = 0f;
                return false;
            }
            double normalizedX = viewX / length;
            double normalizedZ = viewZ / length;
            double angle = angleDegrees * Math.PI / 180.0;
            double cosine = Math.Cos(angle);
            double sine = Math.Sin(angle);
            // Example: view (0, 1) at 90° rotates to (1, 0); with distance 2 the offset is (2, 0).
            double rotatedX = normalizedX * cosine + normalizedZ * sine;
            double rotatedZ = normalizedZ * cosine - normalizedX * sine;
            offsetX = (float)(rotatedX * distance);
            offsetZ = (float)(rotatedZ * distance);
            return true;
        }

        /// <summary>Whether the eye looks within 28 degrees of the head over a clear line; the boundary is inclusive.</summary>
        public static bool IsLookingDirectlyAt(float eyeForwardX, float eyeForwardY, float eyeForwardZ,
                                               float toHeadX, float toHeadY, float toHeadZ, bool lineClear)
        {
            if (!lineClear)
            {
                return false;
            }
            double length = Math.Sqrt((double)eyeForwardX * eyeForwardX + (double)eyeForwardY * eyeForwardY
                                      + (double)eyeForwardZ * eyeForwardZ);
            double toHead = Math.Sqrt((double)toHeadX * toHeadX + (double)toHeadY * toHeadY + (double)toHeadZ * toHeadZ);
            if (length <= CosineTolerance || toHead <= CosineTolerance)
            {
                return false;
            }
            // Normalized dot product: a head straight ahead gives 1, one 28° off gives about
            // 0.883.
            double cosine = ((double)eyeForwardX * toHeadX + (double)eyeForwardY * toHeadY + (double)eyeForwardZ * toHeadZ)
                            / (length * toHead);
            return cosine >= DirectLookLimitCosine - CosineTolerance;
        }

        public static BoiledOneNightmareVerdict CheckNightmare(in BoiledOneNightmareCandidate candidate)
        {
            // Both checks share the minimum distance and differ only in the maximum, 11.43 here
            // and 12 for sightings.
            return CheckAligned(in candidate, 11.43f);
        }

        public static BoiledOneNightmareVerdict CheckSighting(in BoiledOneNightmareCandidate candidate)
        {
            return CheckAligned(in candidate, 12f);
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure is returned, so a candidate both too
        /// far and in the ship reports TooFar. Distance uses the full offset including Y.
        /// </summary>
        private static BoiledOneNightmareVerdict CheckAligned(in BoiledOneNightmareCandidate candidate,
                                                              float maxDistance)
        {
            if (!candidate.OnNavMesh)
            {
                return BoiledOneNightmareVerdict.OffNavMesh;
            }
            double x = candidate.OffsetX;
            double y = candidate.OffsetY;
            double z = candidate.OffsetZ;
            double distance = Math.Sqrt(x * x + y * y + z * z);
            // At or below the minimum is TooClose, while exactly maxDistance still passes the next
            // check.
            if (distance <= 2.2860000133514404)
            {
                return BoiledOneNightmareVerdict.TooClose;
            }
            if (distance > maxDistance)
            {
                return BoiledOneNightmareVerdict.TooFar;
            }
            // The room test applies only when the candidate asks for it.
            if (candidate.RequireInRoom && !candidate.InRoom)
            {
                return BoiledOneNightmareVerdict.OutsideRoom;
            }
            if (candidate.InShip)
            {
                return BoiledOneNightmareVerdict.InShip;
            }
            if (!candidate.LineClear)
            {
                return BoiledOneNightmareVerdict.LineBlocked;
            }
            if (!candidate.BodyRoom)
            {
                return BoiledOneNightmareVerdict.NoBodyRoom;
            }
            return BoiledOneNightmareVerdict.Accepted;
        }
    }
}
