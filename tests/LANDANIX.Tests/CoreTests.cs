/*
 * Checks the core algorithms through their public results. It builds a Goldberg grid and a
 * geodesic mesh, finds a path across a walled obstacle grid through a distance field, smooths that
 * path, and cleans a pollution map disc by disc.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANDANIX.Core.Geometry;
using LANDANIX.Core.Navigation;
using LANDANIX.Core.Restoration;
using Xunit;

namespace LANDANIX.Tests
{
    public class CoreTests
    {
        [Fact]
        public void GoldbergGridAtFrequencyFourHasTheGameTiles()
        {
            // A Goldberg sphere of frequency f has 10·f²+2 tiles, so 4 gives 160 + 2 = 162, and 12
            // of them are pentagons.
            SphereGrid grid = GoldbergBuilder.Build(4);

            Assert.Equal(162, grid.Tiles.Length);
            Assert.Equal(12, grid.Tiles.Count(t => t.IsPentagon));
            Assert.All(grid.Tiles.Where(t => !t.IsPentagon), t => Assert.Equal(6, t.Corners.Length));
            foreach (var tile in grid.Tiles)
            {
                Assert.Equal(tile.Corners.Length, tile.Neighbours.Length);
                // Neighbour links must go both ways: if A lists B, then B lists A.
                Assert.All(tile.Neighbours, n => Assert.Contains(tile.Index, grid.Tiles[n].Neighbours));
                // FindTile keeps the largest dot product, so a tile's own unit centre must select
                // that same tile.
                Assert.Same(tile, grid.FindTile(tile.Center));
            }
            // Each of the 20 icosahedron faces splits into 2² triangles, giving 80.
            Assert.Equal(80, GeodesicBuilder.Build(2).FaceCount);
            Assert.Throws<ArgumentOutOfRangeException>(() => GeodesicBuilder.Build(0));
        }

        [Fact]
        public void PathGoesThroughTheGapOfAWallAndIsSmoothed()
        {
            // Mur en y = 5, breche en x = 8 ; source en bas, depart en haut.
            var grid = new ObstacleGrid(10, 10, 1.0, 0.0, 0.0);
            // Blocks all of row 5 except x = 8, which is the only way between the source at (1,1)
            // and the start at (1,8).
            for (int x = 0; x < 10; x++) if (x != 8) grid.SetBlocked(x, 5, true);
            var field = DistanceField.From(grid, new Cell(1, 1));

            var path = new List<Cell>();
            Assert.True(field.TryBuildPath(new Cell(1, 8), path));
            Assert.Equal(new Cell(1, 8), path[0]);
            Assert.Equal(new Cell(1, 1), path[path.Count - 1]);
            // The gap cell must be on the path, because it is the only open cell in row 5.
            Assert.Contains(new Cell(8, 5), path);

            int before = path.Count;
            PathSmoother.Smooth(grid, path);
            Assert.True(path.Count < before);
            Assert.Equal(new Cell(1, 8), path[0]);
            Assert.Equal(new Cell(1, 1), path[path.Count - 1]);
            // After smoothing, every remaining step must still have line of sight, so shortcuts
            // never cross the wall.
            for (int i = 1; i < path.Count; i++) Assert.True(grid.HasLineOfSight(path[i - 1], path[i]));

            // Case emmuree : aucun chemin.
            grid.SetBlocked(8, 5, true);
            // With the gap closed, the start is sealed off, so no path is found.
            Assert.False(DistanceField.From(grid, new Cell(1, 1)).TryBuildPath(new Cell(1, 8), path));

            // Rectangles hors de la grille : aucune case du bord n'est bloquee ni liberee.
            grid.Clear();
            grid.SetBlocked(0, 3, true);
            // Both rectangles lie entirely outside the grid, so they must not be clamped onto edge
            // cells. The single cell set by hand stays the only blocked one.
            grid.BlockRectangle(20.0, 2.0, 25.0, 4.0);
            grid.ClearRectangle(-5.0, 3.0, -1.0, 3.5);
            Assert.True(grid.IsBlocked(0, 3));
            Assert.Equal(1, grid.BlockedCount);
        }

        [Fact]
        public void PollutionMapCleansAtMostTheAmountPerCell()
        {
            var map = PollutionMap.Centred(10.0, 1.0);
            map.Fill(1f);
            // The test comment counts four cells in this disc, each reset to 0.2.
            map.FillDisc(0.0, 0.0, 1.0, 0.2f);
            float initial = map.Total;
            Assert.Equal(initial, map.InitialTotal);
            Assert.Equal(0f, map.CleanFraction);

            // Quatre cases du disque a 0,2 : on en retire 0,2 chacune, pas 0,5.
            float removed = map.CleanDisc(0.0, 0.0, 1.0, 0.5f);
            // Cleaning is capped by what each cell holds: 4 × 0.2 = 0.8, not 4 × 0.5 = 2.0.
            Assert.Equal(0.8f, removed, 4);
            Assert.Equal(0f, map[5, 5]);
            Assert.Equal(0f, map.CoverageOf(0.0, 0.0, 1.0));
            // CleanFraction is the removed amount divided by the initial total.
            Assert.Equal(removed / initial, map.CleanFraction, 4);

            // A radius of 100 covers the whole map, so everything is cleaned.
            map.CleanDisc(0.0, 0.0, 100.0, 1f);
            Assert.Equal(1f, map.CleanFraction);
            Assert.Equal(1f, map.CoverageOf(0.0, 0.0, 1.0));
        }
    }
}
