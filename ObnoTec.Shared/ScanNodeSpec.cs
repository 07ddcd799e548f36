using UnityEngine;

namespace ObnoTec.Shared
{
    /// <summary>
    /// What ScanNodeRepair writes onto a creature's scan node: its label, ranges, placement and
    /// collider, and the tag used in its log lines.
    /// </summary>
    internal struct ScanNodeSpec
    {
        internal string LogTag;
        internal string HeaderText;
        internal int MaxRange;
        internal int MinRange;
        internal Vector3 LocalPosition;
        internal Vector3 ColliderSize;
        // When false, an existing node keeps its authored position; a new node always gets
        // LocalPosition.
        internal bool RepositionExisting;
        internal bool ResetRotationAndScale;
        internal bool KinematicBody;
    }
}
