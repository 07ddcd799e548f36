/*
 * Caches a per-interior room map: the box and name of each DunGen tile, the doorways between
 * tiles, and the lockable doors in the scene, with each door assigned to the tiles it can close
 * off. EnsureBuilt rebuilds only when the dungeon object, the map seed or the synced-props flag
 * changes. Build fills the static tables in a fixed order: tiles, doorways, start-room bounds,
 * doors, then the per-tile door lists from BoiledOneRoomMapRules. TileOf and the room-door queries
 * then read those tables and share scratch lists that each call overwrites.
 */
using System;
using System.Collections.Generic;
using DunGen;
using Unity.Netcode;
using UnityEngine;
using Object = UnityEngine.Object;

namespace RalraTec;

/// <summary>
/// Built once per generated interior.
///
/// The map is read from DunGen's own tables: every tile in the current dungeon's AllTiles list,
/// each tile's used doorways, and the regular and big doors found in the scene.
/// </summary>
internal static class BoiledOneRoomMap
{
    /// <summary>
    /// Entry i is the bounds of the i-th non-null tile, so every tile index used across the map is
    /// a position in this list and in TileNames.
    /// </summary>
    private static readonly List<BoiledOneBox> TileBoxes = new();
    private static readonly List<string> TileNames = new();
    /// <summary>
    /// Regular doors come first, then big doors. While building, entry i lines up with
    /// ScratchMappedDoors[i], so the door indices that MapDoorsToTiles stores are indices into this
    /// list.
    /// </summary>
    private static readonly List<CachedDoor> Doors = new();
    /// <summary>
    /// One list of Doors indices per tile, sized to TileBoxes.Count. It is empty when no map is
    /// built, which makes every per-tile door query return nothing.
    /// </summary>
    private static List<int>[] _tileDoors = Array.Empty<List<int>>();

    /// <summary>
    /// Build-only working tables, emptied in Build's finally block whether the build succeeds or
    /// throws.
    /// </summary>
    private static readonly List<Tile> ScratchTiles = new();
    private static readonly Dictionary<Tile, int> ScratchTileIndices = new();
    private static readonly HashSet<Doorway> ScratchDoorwaysSeen = new();
    private static readonly List<BoiledOneDoorwayInfo> ScratchDoorways = new();
    private static readonly List<BoiledOneMappedDoor> ScratchMappedDoors = new();
    private static readonly Dictionary<DoorLock, int> ScratchRegularIndices = new();
    private static readonly HashSet<GameObject> ScratchDoorObjects = new();
    /// <summary>
    /// Reused by every room query and overwritten on each call, so their contents describe only the
    /// most recent tile asked about.
    /// </summary>
    private static readonly List<BoiledOneDoorCandidate> ScratchRoomCandidates = new(16);
    private static readonly List<int> ScratchSelected = new(16);
    /// <summary>
    /// Together with the dungeon, seed and synced-props flag, this forms the key that EnsureBuilt
    /// compares before rebuilding.
    /// </summary>
    private static bool _built;
    private static Dungeon? _builtDungeon;
    private static int _builtSeed;
    private static bool _builtAfterSyncedProps;
    /// <summary>
    /// Stays -1 until a start-room collider is found; after that it holds the tile
    /// FindStartRoomTile chose to stand for that collider.
    /// </summary>
    private static int _startRoomTileIndex = -1;

    private static bool _hasStartRoomBounds;
    private static BoiledOneBox _startRoomBounds;

    internal static int TileCount => TileBoxes.Count;
    /// <summary>
    /// Reads false after a failed build, because the tables are emptied while _built stays true.
    /// </summary>
    internal static bool HasDungeon => _built && _builtDungeon != null && TileBoxes.Count > 0;

    internal static void EnsureBuilt(RoundManager round)
    {
        if (round == null)
            return;

        Dungeon? generated = round.dungeonGenerator != null && round.dungeonGenerator.Generator != null
            ? round.dungeonGenerator.Generator.CurrentDungeon
            : null;
        // Uses seed 0 when StartOfRound has no instance.
        int seed = StartOfRound.Instance != null ? StartOfRound.Instance.randomMapSeed : 0;
        bool afterProps = round.dungeonFinishedGeneratingForAllPlayers;
        // A map built before props were synced is rebuilt once the flag turns true, even for the
        // same dungeon and seed. A map built after the sync is kept if the flag later reads false.
        if (_built && ReferenceEquals(_builtDungeon, generated) && _builtSeed == seed
            && (!afterProps || _builtAfterSyncedProps))
            return;

        Build(round, generated, seed, afterProps);
    }

    /// <summary>
    /// Resets the build key along with the tables, so the next EnsureBuilt call always rebuilds.
    /// </summary>
    internal static void Clear()
    {
        TileBoxes.Clear();
        TileNames.Clear();
        Doors.Clear();
        _tileDoors = Array.Empty<List<int>>();
        _built = false;
        _builtDungeon = null;
        _builtSeed = 0;
        _builtAfterSyncedProps = false;
        _hasStartRoomBounds = false;
        _startRoomBounds = default;
        _startRoomTileIndex = -1;
    }

    /// <summary>
    /// Prefer a containing used tile with the smallest volume, so the common shared wall belongs
    /// to the smaller room.
    /// </summary>
    internal static int TileOf(Vector3 position)
    {
        if (!HasDungeon)
            return -1;
        // A point a quarter metre above the position is tried first, so a foot position slightly
        // below a tile's floor still resolves. The raw position is the fallback when the lifted
        // point leaves every box, for example just under a box's top.
        int liftedTile = BoiledOneRoomMapRules.TileOf(ToPoint(position + Vector3.up * 0.25f),
            TileBoxes, _hasStartRoomBounds, _startRoomBounds, _startRoomTileIndex);
        return liftedTile >= 0
            ? liftedTile
            : BoiledOneRoomMapRules.TileOf(ToPoint(position), TileBoxes, _hasStartRoomBounds,
                _startRoomBounds, _startRoomTileIndex);
    }

    internal static bool IsPointInTile(int tileIndex, Vector3 point)
    {
        // The uint cast rejects negative indices and those past the end in one comparison.
        if ((uint)tileIndex >= (uint)TileBoxes.Count)
            return false;
        BoiledOnePoint p = ToPoint(point + Vector3.up * 0.25f);
        if (TileBoxes[tileIndex].Contains(p))
            return true;
        // The start-room collider counts as part of its chosen tile, so points inside that
        // collider but outside the tile's box still match.
        if (tileIndex == _startRoomTileIndex && _hasStartRoomBounds && _startRoomBounds.Contains(p))
            return true;
        // Repeats both checks with the unlifted position, in the same order TileOf uses.
        BoiledOnePoint feet = ToPoint(point);
        return TileBoxes[tileIndex].Contains(feet)
            || tileIndex == _startRoomTileIndex && _hasStartRoomBounds
            && _startRoomBounds.Contains(feet);
    }

    internal static string TileName(int tileIndex) => (uint)tileIndex < (uint)TileNames.Count
        ? TileNames[tileIndex]
        : "<none>";

    /// <summary>
    /// Resolves the tile holding the target and reports whether that room has an eligible door.
    /// </summary>
    internal static bool TryGetQualifyingRoom(Vector3 targetPosition, out int tileIndex)
    {
        // tileIndex stays set even when the method returns false, so callers can still see which
        // tile the target was in.
        tileIndex = TileOf(targetPosition);
        if (tileIndex < 0)
            return false;
        FillRoomCandidates(tileIndex);
        if (ScratchRoomCandidates.Count == 0)
            return false;
        return BoiledOneDoorRules.HasEligibleRoomDoor(ScratchRoomCandidates);
    }

    internal static int CollectEligibleRoomDoors(int tileIndex, List<NetworkBehaviour> into)
    {
        into.Clear();
        // Also covers calls made when no map is built, since _tileDoors is then empty.
        if ((uint)tileIndex >= (uint)_tileDoors.Length)
            return 0;
        List<int> refs = _tileDoors[tileIndex];
        if (refs.Count == 0)
            return 0;

        FillRoomCandidates(tileIndex);
        // SelectRoomDoors yields slots in this tile's list rather than Doors indices, so each slot
        // is translated through refs before the door is read.
        BoiledOneDoorRules.SelectRoomDoors(ScratchRoomCandidates, ScratchSelected);
        for (int i = 0; i < ScratchSelected.Count; i++)
        {
            int slot = ScratchSelected[i];
            int door = refs[slot];
            NetworkBehaviour? actuator = Doors[door].Behaviour;
            // A door that has despawned since the map was built is dropped, so the returned count
            // can be smaller than the number selected.
            if (actuator != null && actuator.IsSpawned)
                into.Add(actuator);
        }

        return into.Count;
    }

    /// <summary>
    /// Builds one candidate per door listed for the tile, in list order, from live door state.
    /// Callers must pass an index inside _tileDoors, as both query paths above do.
    /// </summary>
    private static void FillRoomCandidates(int tileIndex)
    {
        ScratchRoomCandidates.Clear();
        List<int> refs = _tileDoors[tileIndex];
        int count = refs.Count;
        if (count == 0)
            return;

        for (int i = 0; i < count; i++)
        {
            CachedDoor door = Doors[refs[i]];
            NetworkBehaviour actuator = door.Behaviour;
            bool networked = actuator != null;
            DoorLock regular = door.Regular;
            bool isRegular = door.Kind == BoiledOneDoorKind.Regular;
            int twin = -1;
            // Converts the twin's Doors index into its slot in this tile's list; it stays -1 when
            // the twin is not listed here.
            if (door.TwinIndex >= 0)
                twin = refs.IndexOf(door.TwinIndex);
            // InShip is false because MapDoorsToTiles never lists ship doors. A big door counts as
            // lockable whenever it has an actuator, while a regular door also needs canBeLocked.
            ScratchRoomCandidates.Add(new BoiledOneDoorCandidate
            {
                Kind = door.Kind,
                Networked = networked && actuator.IsSpawned,
                CanBeLocked = networked && (!isRegular || regular != null && regular.canBeLocked),
                InShip = false,
                Locked = isRegular && regular != null && regular.isLocked,
                BeingPicked = isRegular && regular != null && regular.isPickingLock,
                Held = networked && BoiledOneDoorHold.IsHeld(actuator),
                HasTwin = twin >= 0,
                Twin = twin
            });
        }
    }

    private static void Build(RoundManager round, Dungeon? dungeon, int seed, bool afterSyncedProps)
    {
        // The key is recorded before anything can throw, so a failed or empty build is not retried
        // until the dungeon, seed or flag changes.
        Clear();
        _built = true;
        _builtDungeon = dungeon;
        _builtSeed = seed;
        _builtAfterSyncedProps = afterSyncedProps;
        if (dungeon == null || dungeon.AllTiles == null || dungeon.AllTiles.Count == 0)
            return;

        try
        {
            // Order matters: doorways and doors resolve their tiles through ScratchTileIndices,
            // and the start-room tile is chosen from TileBoxes, so tiles must be read first.
            ReadTiles(dungeon);
            ReadDoorways();
            ReadStartRoomBounds(round);
            CollectDoors();
            _tileDoors = new List<int>[TileBoxes.Count];
            for (int i = 0; i < _tileDoors.Length; i++)
                _tileDoors[i] = new List<int>(4);

            // Needs the doorways, start-room data and mapped doors gathered above; it fills each
            // tile's list with Doors indices.
            BoiledOneRoomMapRules.MapDoorsToTiles(TileBoxes, ScratchDoorways, ScratchMappedDoors,
                _hasStartRoomBounds, _startRoomBounds, _startRoomTileIndex, _tileDoors);

            // Counts tiles with at least one door; these are logged as lockable rooms.
            int roomTiles = 0;
            for (int i = 0; i < _tileDoors.Length; i++)
                if (_tileDoors[i].Count > 0)
                    roomTiles++;
            Plugin.Log?.LogInfo("[BoiledOne] Room map built (syncedProps="
                + afterSyncedProps + "): tiles=" + TileBoxes.Count
                + " doorways=" + ScratchDoorways.Count
                + " doors=" + Doors.Count
                + " lockableRooms=" + roomTiles + ".");
        }
        catch (Exception ex)
        {
            // Fall back to the whole-map behaviour rather than retaining a map that cannot be
            // trusted.
            Plugin.Log?.LogWarning("[BoiledOne] Room map build failed; falling back to non-room "
                + "nightmare flashes: " + ex.Message);
            // Only the tables are emptied. _built and the key stay set, so HasDungeon reads false
            // and EnsureBuilt does not retry for the same dungeon and seed.
            TileBoxes.Clear();
            TileNames.Clear();
            Doors.Clear();
            _tileDoors = Array.Empty<List<int>>();
        }
        finally
        {
            // Drops the scene references held for the build; the query-time lists
            // ScratchRoomCandidates and ScratchSelected are kept.
            ScratchTiles.Clear();
            ScratchTileIndices.Clear();
            ScratchDoorwaysSeen.Clear();
            ScratchDoorways.Clear();
            ScratchMappedDoors.Clear();
            ScratchRegularIndices.Clear();
            ScratchDoorObjects.Clear();
        }
    }

    /// <summary>
    /// Null entries are skipped, so a tile's index here can differ from its position in AllTiles.
    /// ScratchTileIndices records the compact index for each Tile object.
    /// </summary>
    private static void ReadTiles(Dungeon dungeon)
    {
        for (int i = 0; i < dungeon.AllTiles.Count; i++)
        {
            Tile? tile = dungeon.AllTiles[i];
            if (tile == null)
                continue;
            ScratchTileIndices[tile] = ScratchTiles.Count;
            ScratchTiles.Add(tile);
            TileBoxes.Add(ToBox(tile.Bounds));
            TileNames.Add(tile.name);
        }
    }

    private static void ReadDoorways()
    {
        for (int tileIndex = 0; tileIndex < ScratchTiles.Count; tileIndex++)
        {
            // Only used doorways are read. Each Doorway object is recorded at most once, and the
            // two ends of a connection are separate objects, so a connection normally yields one
            // entry per side with the tile indices swapped.
            List<Doorway> doorways = ScratchTiles[tileIndex].UsedDoorways;
            if (doorways == null)
                continue;
            for (int d = 0; d < doorways.Count; d++)
            {
                Doorway doorway = doorways[d];
                if (doorway == null || !ScratchDoorwaysSeen.Add(doorway))
                    continue;
                // Gives -1 when a tile is not in the map; AddUnitToTile later ignores that side.
                int self = IndexOf(doorway.Tile);
                int peer = doorway.ConnectedDoorway != null
                    ? IndexOf(doorway.ConnectedDoorway.Tile)
                    : -1;
                ScratchDoorways.Add(new BoiledOneDoorwayInfo
                {
                    Position = ToPoint(doorway.transform.position),
                    TileIndex = self,
                    PeerTileIndex = peer
                });
            }
        }
    }

    /// <summary>
    /// With no start-room collider, the start-room fields keep their cleared values and the
    /// start-room fallbacks never apply.
    /// </summary>
    private static void ReadStartRoomBounds(RoundManager round)
    {
        Collider? start = round.startRoomSpecialBounds;
        if (start == null)
            return;
        _hasStartRoomBounds = true;
        _startRoomBounds = ToBox(start.bounds);
        _startRoomTileIndex = BoiledOneRoomMapRules.FindStartRoomTile(TileBoxes, true,
            _startRoomBounds);
    }

    private static void CollectDoors()
    {
        // Ship bounds default to an empty Bounds when missing, and haveShip keeps that default
        // from classing any door as inside the ship.
        Bounds ship = StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null
            ? StartOfRound.Instance.shipBounds.bounds
            : default;
        bool haveShip = StartOfRound.Instance != null && StartOfRound.Instance.shipBounds != null;

        foreach (DoorLock door in Object.FindObjectsByType<DoorLock>(FindObjectsSortMode.None))
        {
            // Only DoorLocks with an AnimatedObjectTrigger on the same object are kept.
            if (door == null || !door.TryGetComponent(out AnimatedObjectTrigger _))
                continue;

            int index = Doors.Count;
            // Records each DoorLock's Doors index and GameObject, for twin linking and for
            // skipping the same object in the big-door pass.
            ScratchRegularIndices[door] = index;
            ScratchDoorObjects.Add(door.gameObject);
            Doors.Add(new CachedDoor
            {
                Behaviour = door,
                Regular = door,
                Kind = BoiledOneDoorKind.Regular,
                TwinIndex = -1
            });

            Vector3 p = door.transform.position;
            // Appended in step with Doors so both lists share indices.
            ScratchMappedDoors.Add(new BoiledOneMappedDoor
            {
                Position = ToPoint(p),
                ParentTileIndex = IndexOf(door.GetComponentInParent<Tile>()),
                Networked = door.IsSpawned,
                CanBeLocked = door.canBeLocked,
                InShip = haveShip && ship.Contains(p),
                ExcludedName = HasExcludedDoorName(door.transform)
            });
        }

        // Links twins only when both DoorLocks point at each other and the twin is a different
        // collected door. The index is written to both the cached door and its mapped copy, each
        // copied out, changed and stored back because the list indexer returns struct copies.
        for (int i = 0; i < Doors.Count; i++)
        {
            DoorLock? door = Doors[i].Regular;
            if (door == null || door.twinDoor == null)
                continue;
            if (!ScratchRegularIndices.TryGetValue(door.twinDoor, out int twin) || twin == i
                || door.twinDoor.twinDoor != door)
                continue;
            CachedDoor cached = Doors[i];
            cached.TwinIndex = twin;
            Doors[i] = cached;
            BoiledOneMappedDoor mapped = ScratchMappedDoors[i];
            mapped.HasTwin = true;
            mapped.Twin = twin;
            ScratchMappedDoors[i] = mapped;
        }

        // Big doors are appended after every regular door, so regular indices and the twin indices
        // between them stay valid. A big door never gets a twin and is always marked lockable.
        foreach (TerminalAccessibleObject bigDoor in Object.FindObjectsByType<TerminalAccessibleObject>(
            FindObjectsSortMode.None))
        {
            // Enumerate only real big-door objects and retain only their actuator row.
            if (bigDoor == null || !bigDoor.isBigDoor || !bigDoor.TryGetComponent(out AnimatedObjectTrigger _)
                || ScratchDoorObjects.Contains(bigDoor.gameObject))
                continue;
            Doors.Add(new CachedDoor
            {
                Behaviour = bigDoor,
                Regular = null,
                Kind = BoiledOneDoorKind.Big,
                TwinIndex = -1
            });
            Vector3 p = bigDoor.transform.position;
            ScratchMappedDoors.Add(new BoiledOneMappedDoor
            {
                Position = ToPoint(p),
                ParentTileIndex = IndexOf(bigDoor.GetComponentInParent<Tile>()),
                Networked = bigDoor.IsSpawned,
                CanBeLocked = true,
                InShip = haveShip && ship.Contains(p),
                ExcludedName = false
            });
        }
    }

    /// <summary>
    /// Checks only the door's own name and its direct parent's name.
    /// </summary>
    private static bool HasExcludedDoorName(Transform? transform)
    {
        if (transform == null)
            return false;
        if (BoiledOneRoomMapRules.IsExcludedDoorName(transform.name))
            return true;
        Transform? parent = transform.parent;
        return parent != null && BoiledOneRoomMapRules.IsExcludedDoorName(parent.name);
    }

    /// <summary>
    /// Returns -1 for null and for tiles outside the current map.
    /// </summary>
    private static int IndexOf(Tile? tile)
    {
        return tile != null && ScratchTileIndices.TryGetValue(tile, out int index) ? index : -1;
    }

    private static BoiledOnePoint ToPoint(Vector3 point)
    {
        return new BoiledOnePoint(point.x, point.y, point.z);
    }

    private static BoiledOneBox ToBox(Bounds bounds)
    {
        return new BoiledOneBox(bounds.min.x, bounds.min.y, bounds.min.z,
            bounds.max.x, bounds.max.y, bounds.max.z);
    }

    /// <summary>
    /// Regular is null for big doors. TwinIndex is a Doors index, or -1 when there is no mutual
    /// twin.
    /// </summary>
    private struct CachedDoor
    {
        public NetworkBehaviour? Behaviour;
        public DoorLock? Regular;
        public BoiledOneDoorKind Kind;
        public int TwinIndex;
    }
}
