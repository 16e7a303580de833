/*
 * Scene tests for the planet sandbox, driven through a host returned by Start.Scene that feeds
 * pointer input and steps frames. They check per-tile mesh colours, orbit camera limits, picking
 * by click and hover, and the scene switcher buttons. Tile colours are read back from the mesh's
 * colors32.
 */
using System.Linq;
using LANDANIX.Core.Geometry;
using LANDANIX.Sandbox;
using UnityEngine;
using Xunit;

namespace LANDANIX.Tests
{
    public class PlanetSceneTests
    {
        /// <summary>
        /// These are stored as Color32 so they can be compared exactly with the mesh's colors32.
        /// </summary>
        private static readonly Color32 Selected = new Color(1f, 0.85f, 0.3f);
        private static readonly Color32 Hovered = new Color(0.85f, 0.85f, 0.6f);

        /// <summary>
        /// Euclidean distance over red, green and blue only; alpha is ignored.
        /// </summary>
        private static float Gap(Color a, Color b) =>
            Mathf.Sqrt((a.r - b.r) * (a.r - b.r) + (a.g - b.g) * (a.g - b.g) + (a.b - b.b) * (a.b - b.b));

        [Fact]
        public void PlanetColoursEachTileAndTintsThePentagons()
        {
            Start.Scene("Bac_Planete");
            var planet = Object.FindObjectOfType<SandboxPlanet>();
            Color32[] colours = planet.GetComponent<MeshFilter>().sharedMesh.colors32;

            Assert.Equal(162, planet.TileCount);
            int vertex = 0;
            foreach (var tile in planet.Grid.Tiles)
            {
                // Lissage 4 : 15 sommets par triangle de l'eventail.
                Color32 expected = planet.BaseTileColor(tile.Index);
                // Each corner adds one fan triangle of 15 vertices: a hexagon takes 90 vertices
                // and a pentagon 75, all in the tile's colour.
                for (int end = vertex + tile.Corners.Length * 15; vertex < end; vertex++)
                    Assert.Equal(expected, colours[vertex]);
            }
            // The tiles use up every vertex, so the mesh holds nothing else.
            Assert.Equal(colours.Length, vertex);

            var tint = new Color(0.55f, 0.35f, 0.42f);
            var tiles = planet.Grid.Tiles;
            float farthestPentagon = tiles.Where(t => t.IsPentagon).Max(t => Gap(planet.BaseTileColor(t.Index), tint));
            float nearestHexagon = tiles.Where(t => !t.IsPentagon).Min(t => Gap(planet.BaseTileColor(t.Index), tint));
            // Every pentagon is closer to the tint than any hexagon, so pentagons stand apart as a
            // group.
            Assert.True(farthestPentagon < nearestHexagon);
        }

        [Fact]
        public void OrbitCameraTurnsOnDragAndZoomsWithinItsLimits()
        {
            var host = Start.Scene("Bac_Planete");
            Vector3 before = host.CameraPosition;
            // The camera starts 26 units from the world origin.
            Assert.Equal(26f, before.magnitude, 2);

            // Drags 200 px right and 60 px up from the screen centre. The 30 frames let the motion
            // settle.
            host.Drag(640f, 360f, 840f, 300f);
            host.Frames(30);
            Assert.True(Vector3.Distance(before, host.CameraPosition) > 5f);
            // Orbiting changes the direction but keeps the 26-unit distance.
            Assert.Equal(26f, host.CameraPosition.magnitude, 2);

            // Ecarter de 200 px rapproche de 200 × 0,05 = 10 m.
            host.Pinch(100f, 300f);
            host.Frames(60);
            Assert.Equal(16f, host.CameraPosition.magnitude, 1);

            // Trois crans de molette voudraient 8,5 m : la limite est 12,5.
            for (int i = 0; i < 3; i++) host.Scroll(1f);
            host.Frames(60);
            Assert.Equal(12.5f, host.CameraPosition.magnitude, 1);
        }

        [Fact]
        public void ClickSelectsTheTileUnderThePointerAndHoverLightsAnother()
        {
            var host = Start.Scene("Bac_Planete");
            var planet = Object.FindObjectOfType<SandboxPlanet>();
            Vector3 eye = host.CameraPosition;
            // A click at the centre of the 1280 × 720 screen is expected to hit the tile whose
            // centre points toward the camera.
            int expected = planet.Grid.FindTile(new Vec3(eye.x, eye.y, eye.z)).Index;

            host.Click(640f, 360f);
            string label = host.Labels[0];
            Tile tile = planet.Grid.Tiles[expected];
            Assert.Contains($"Tuile {expected} — {(tile.IsPentagon ? "PENTAGONE" : "hexagone")}", label);
            Assert.Contains("Voisines : " + string.Join(", ", tile.Neighbours), label);
            Assert.Equal(Selected, TileColour(planet, expected));

            // Survol d'une autre tuile : couleur de survol, la selection reste.
            host.Point(780f, 460f);
            host.Frames(1);
            // Exactly one tile carries the hover colour.
            int hovered = Enumerable.Range(0, 162).Single(i => TileColour(planet, i).Equals(Hovered));
            Assert.NotEqual(expected, hovered);
            Assert.Equal(Selected, TileColour(planet, expected));

            // A cote de la planete : rien de plus n'est choisi.
            host.Click(40f, 360f);
            Assert.Contains($"Tuile {expected} —", host.Labels[0]);
            Assert.Equal(Selected, TileColour(planet, expected));
            Assert.Equal(planet.BaseTileColor(hovered), (Color)TileColour(planet, hovered));
        }

        [Fact]
        public void SwitcherButtonsLoadTheOtherScenes()
        {
            var host = Start.Scene("Bac_Planete");
            host.Button("Mesure");
            Assert.Equal("Bac_Zone", host.Scene);
            Assert.NotNull(Object.FindObjectOfType<SandboxZone>());
            host.Button("Restauration");
            Assert.Equal("Bac_Restauration", host.Scene);
            // Depuis la restauration, « Réinit. » couvre le centre de « Planète » : on repasse par la zone.
            host.Button("Mesure");
            Assert.Equal("Bac_Zone", host.Scene);
            host.Button("Planète");
            Assert.Equal("Bac_Planete", host.Scene);
            // Reloading the planet scene builds a full 162-tile grid again.
            Assert.Equal(162, Object.FindObjectOfType<SandboxPlanet>().TileCount);
        }

        private static Color32 TileColour(SandboxPlanet planet, int index)
        {
            // The first vertex of a tile comes after all earlier tiles' vertices, at corners × 15
            // each. Tile 2 after two hexagons starts at 180.
            int start = planet.Grid.Tiles.Take(index).Sum(t => t.Corners.Length * 15);
            return planet.GetComponent<MeshFilter>().sharedMesh.colors32[start];
        }
    }
}
