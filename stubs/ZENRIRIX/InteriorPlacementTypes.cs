// Stand-in for the core mod's interior placement types (ZENRIRIXCompany replacement): requests, footprints, poses and plans.
using System.Collections.Generic;
using DunGen;
using UnityEngine;

namespace ZENRIRIXCompany.Facility.Interior.Placement
{
    /// <summary>What the fixture is for; decides how it is posed in a room.</summary>
    public enum InteriorPlacementRole
    {
        /// <summary>A screen standing in a room, its front toward the room's nearest used doorway.</summary>
        RoomScreen,
        /// <summary>An object standing in the middle of a room.</summary>
        FreeStanding,
    }

    public enum FixtureMount
    {
        FreeStanding,
        Wall,
    }

    /// <summary>The box a fixture takes: width (local x), height (y, from the floor up) and depth (z).</summary>
    public readonly struct FixtureFootprint
    {
        public FixtureFootprint(FixtureMount mount, float width, float height, float depth)
        {
            Mount = mount;
            Width = width;
            Height = height;
            Depth = depth;
        }

        public FixtureMount Mount { get; }
        public float Width { get; }
        public float Height { get; }
        public float Depth { get; }
        public Vector3 Size => new Vector3(Width, Height, Depth);

        public static FixtureFootprint FreeStanding(float width, float height, float depth)
        {
            return new FixtureFootprint(FixtureMount.FreeStanding, width, height, depth);
        }

        public override string ToString() => $"{Mount} {Width:0.##} x {Height:0.##} x {Depth:0.##} m";
    }

    /// <summary>What a caller asks the placement service for. The lists are read on every walk.</summary>
    public sealed class InteriorPlacementRequest
    {
        public InteriorPlacementRole Role { get; set; } = InteriorPlacementRole.FreeStanding;
        public FixtureFootprint Footprint { get; set; } = FixtureFootprint.FreeStanding(1f, 1f, 1f);
        /// <summary>Whether the room holding the main entrance may be used.</summary>
        public bool AllowEntranceRoom { get; set; }
        /// <summary>Judge a tile by its floor: the footprint and its clearance must fit on it.</summary>
        public bool JudgeTileByFloor { get; set; }
        /// <summary>A tile tried before all others, when it is usable.</summary>
        public Tile PreferredTile { get; set; }
        /// <summary>Tiles never offered.</summary>
        public List<Tile> ExcludedTiles { get; set; } = new List<Tile>();
        public string DebugLabel { get; set; }
        /// <summary>The path distance from the main entrance a pose should have, metres (0: any).</summary>
        public float MinEntranceDistance { get; set; }
        /// <summary>Open space wanted around a free-standing footprint on every side, metres.</summary>
        public float FreeStandingClearanceRadiusMeters { get; set; }
    }

    /// <summary>One place for a fixture: its tile, floor position and rotation, and its path distance from the main entrance.</summary>
    public readonly struct PlacementPose
    {
        public PlacementPose(Tile tile, Vector3 position, Quaternion rotation, float entrancePathDistance)
        {
            Tile = tile;
            Position = position;
            Rotation = rotation;
            EntrancePathDistance = entrancePathDistance;
            TileName = tile != null ? tile.name : string.Empty;
        }

        public Tile Tile { get; }
        public Vector3 Position { get; }
        public Quaternion Rotation { get; }
        public float EntrancePathDistance { get; }
        public string TileName { get; }
    }

    /// <summary>A walk's answer: the pose offered and how far the service had to fall back to find it.</summary>
    public sealed class InteriorPlacementPlan
    {
        public InteriorPlacementPlan(PlacementPose pose, int fallbackTier, InteriorPlacementRequest request)
        {
            Pose = pose;
            FallbackTier = fallbackTier;
            Request = request;
        }

        public PlacementPose Pose { get; }

        /// <summary>0: the pose meets every asked rule; 1: no usable tile met MinEntranceDistance, so the farthest one was offered.</summary>
        public int FallbackTier { get; }

        public InteriorPlacementRequest Request { get; }
    }
}
