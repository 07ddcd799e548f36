/*
 * Tests BoiledOneRoomMapRules using only plain boxes and points, with no engine objects. The cases
 * cover which tile holds a point, the start-room fallback, how closely a door must sit to a
 * doorway, and how MapDoorsToTiles fills one list of door indices per tile. The shared tiles are
 * two adjacent 10 m rooms inside a 100 m hall, which makes the smallest-tile rule and the tie rule
 * testable. Each door list is given one empty row per tile, and the assertions read which door
 * indices ended up in which tile's row.
 */
using System.Collections.Generic;
using RalraTec;
using Xunit;

namespace ObnoTec.Tests.RalraTec
{
    /// <summary>The room map's pure geometry (BoiledOneRoomMapRules): tiles, doorways and doors.</summary>
    public class BoiledOneRoomMapRulesTests
    {
        // Two rooms side by side along X, 10 m each, and a big hall around both.
        private static readonly List<BoiledOneBox> Tiles = new List<BoiledOneBox>
        {
            new BoiledOneBox(0f, 0f, 0f, 10f, 4f, 10f),
            new BoiledOneBox(10f, 0f, 0f, 20f, 4f, 10f),
            new BoiledOneBox(-50f, -5f, -50f, 50f, 20f, 50f)
        };

        /// <summary>
        /// Makes one empty row per tile. MapDoorsToTiles appends a door's index to the row of each
        /// tile that the door locks.
        /// </summary>
        private static List<int>[] Rows(int count)
        {
            var rows = new List<int>[count];
            for (int i = 0; i < count; i++)
            {
                rows[i] = new List<int>();
            }
            return rows;
        }

        /// <summary>
        /// Builds a networked, lockable door at floor height. With the default twin of -1, HasTwin
        /// is false.
        /// </summary>
        private static BoiledOneMappedDoor Door(float x, float z, int parent = -1, int twin = -1)
        {
            return new BoiledOneMappedDoor
            {
                Position = new BoiledOnePoint(x, 0f, z),
                ParentTileIndex = parent,
                Networked = true,
                CanBeLocked = true,
                HasTwin = twin >= 0,
                Twin = twin
            };
        }

        [Fact]
        public void APointBelongsToTheSmallestTileThatHoldsIt()
        {
            // Point (5,1,5) lies in tile 0 and in the hall. The smaller tile 0 wins.
            Assert.Equal(0, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(5f, 1f, 5f), Tiles, false, default, -1));
            // On the shared wall both rooms hold it; the tie goes to the lower index.
            Assert.Equal(0, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(10f, 1f, 5f), Tiles, false, default, -1));
            // Point (30,1,5) lies only in the hall, tile 2. At x = 99 no tile holds the point, so
            // the result is -1.
            Assert.Equal(2, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(30f, 1f, 5f), Tiles, false, default, -1));
            Assert.Equal(-1, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(99f, 1f, 5f), Tiles, false, default, -1));
        }

        [Fact]
        public void TheStartRoomBoundsCatchPointsNoTileHolds()
        {
            var start = new BoiledOneBox(60f, 0f, 0f, 70f, 4f, 10f);
            var tiles = new List<BoiledOneBox> { Tiles[0], new BoiledOneBox(58f, 0f, 0f, 62f, 4f, 10f) };
            // Tile 1 spans x 58–62 and overlaps the start bounds (60–70), so it is chosen as the
            // start tile. Tile 0 does not overlap them.
            int startTile = BoiledOneRoomMapRules.FindStartRoomTile(tiles, true, start);
            Assert.Equal(1, startTile);

            // No tile holds x = 68. With the start bounds enabled, the point falls back to the
            // start tile. With them disabled, the result is -1.
            Assert.Equal(1, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(68f, 1f, 5f), tiles, true, start, startTile));
            Assert.Equal(-1, BoiledOneRoomMapRules.TileOf(new BoiledOnePoint(68f, 1f, 5f), tiles, false, start, startTile));
        }

        [Fact]
        public void ADoorMatchesADoorwayWithinAMetreAndAQuarterAcrossAndTwoMetresUp()
        {
            var doorway = new BoiledOnePoint(0f, 0f, 0f);
            // The first point is 1 m across and 1.5 m up, so it matches. The second is √(1² +
            // 0.8²) ≈ 1.28 m across, more than 1.25, so it does not. The third is 2.1 m up, more
            // than 2, so it does not.
            Assert.True(BoiledOneRoomMapRules.DoorwayMatches(new BoiledOnePoint(1f, 1.5f, 0f), doorway));
            Assert.False(BoiledOneRoomMapRules.DoorwayMatches(new BoiledOnePoint(1f, 0f, 0.8f), doorway));
            Assert.False(BoiledOneRoomMapRules.DoorwayMatches(new BoiledOnePoint(0f, 2.1f, 0f), doorway));
        }

        [Fact]
        public void ADoorOnADoorwayLocksBothRoomsItJoins()
        {
            var doorways = new List<BoiledOneDoorwayInfo>
            {
                new BoiledOneDoorwayInfo { Position = new BoiledOnePoint(10f, 0f, 5f), TileIndex = 0, PeerTileIndex = 1 },
                new BoiledOneDoorwayInfo { Position = new BoiledOnePoint(10f, 0f, 5f), TileIndex = 1, PeerTileIndex = 0 }
            };
            // The door at x = 10.5 sits within 0.5 m of the doorway at x = 10. Because that
            // doorway joins tiles 0 and 1, door 0 is listed under both, and the hall gets nothing.
            var doors = new List<BoiledOneMappedDoor> { Door(10.5f, 5f) };
            var rows = Rows(3);

            BoiledOneRoomMapRules.MapDoorsToTiles(Tiles, doorways, doors, false, default, -1, rows);

            Assert.Equal(new[] { 0 }, rows[0]);
            Assert.Equal(new[] { 0 }, rows[1]);
            Assert.Empty(rows[2]);
        }

        [Fact]
        public void AnUnmatchedDoorFallsBackToItsOwnTileAndATwinPairIsMappedTogether()
        {
            // With no doorways, each door falls back to the tile it stands in. Doors 0 and 1 (x 4
            // and 6) both go to tile 0, and door 2 (x 15) goes to tile 1.
            var doors = new List<BoiledOneMappedDoor> { Door(4f, 5f, twin: 1), Door(6f, 5f, twin: 0), Door(15f, 5f) };
            var rows = Rows(3);

            BoiledOneRoomMapRules.MapDoorsToTiles(Tiles, new List<BoiledOneDoorwayInfo>(), doors, false, default, -1, rows);

            Assert.Equal(new[] { 0, 1 }, rows[0]);
            Assert.Equal(new[] { 2 }, rows[1]);
        }

        [Fact]
        public void APairWithAShowerOrShipSideIsDroppedWhole()
        {
            var shower = Door(6f, 5f, twin: 0);
            // The shower name is excluded. Because door 0 is its twin, the whole pair is dropped,
            // and the ship-side door is dropped as well, so no tile gets a door.
            shower.ExcludedName = BoiledOneRoomMapRules.IsExcludedDoorName("BathroomShowerDoor (3)");
            var ship = Door(15f, 5f);
            ship.InShip = true;
            var doors = new List<BoiledOneMappedDoor> { Door(4f, 5f, twin: 1), shower, ship };
            var rows = Rows(3);

            BoiledOneRoomMapRules.MapDoorsToTiles(Tiles, new List<BoiledOneDoorwayInfo>(), doors, false, default, -1, rows);

            Assert.Empty(rows[0]);
            Assert.Empty(rows[1]);
            Assert.False(BoiledOneRoomMapRules.IsExcludedDoorName("Door"));
        }
    }
}
