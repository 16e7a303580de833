using System.Collections.Generic;
using LANDANIX.Core.Geometry;
using UnityEngine;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Construit le mesh de la planete et connait, pour chaque tuile, les sommets qui lui appartiennent.
    /// C'est ce qui permet de colorier une tuile sans toucher ses voisines.
    /// </summary>
    public static class PlanetMeshBuilder
    {
        public sealed class Result
        {
            public Mesh Mesh;
            /// <summary>Premier sommet de chaque tuile dans le mesh partage.</summary>
            public int[] VertexStart;
            public int[] VertexCount;
        }

        /// <summary>
        /// Chaque tuile est un eventail depuis son centre vers ses sommets,
        /// chaque triangle de l'eventail etant subdivise selon le lissage demande.
        /// </summary>
        public static Result Build(SphereGrid grid, float radius, int smoothing)
        {
            // Smoothing is the divisor of the barycentric weights, so values under 1 are raised to
            // 1.
            if (smoothing < 1) smoothing = 1;

            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var colors = new List<Color32>();
            var triangles = new List<int>();
            var vertexStart = new int[grid.Tiles.Length];
            var vertexCount = new int[grid.Tiles.Length];

            // Winding is decided once, from the first tile, and applied to every tile. All tiles
            // must therefore list their corners in the same rotational sense, and the first tile
            // needs at least two corners.
            bool flip = NeedsFlip(grid.Tiles[0]);

            foreach (var tile in grid.Tiles)
            {
                // Each tile's vertices form one contiguous run that no other tile shares, so
                // colouring a tile writes only [start, start + count). tile.Index must lie in [0,
                // Tiles.Length).
                vertexStart[tile.Index] = positions.Count;
                var centerUnity = ToUnity(tile.Center);
                int corners = tile.Corners.Length;

                for (int i = 0; i < corners; i++)
                {
                    var a = ToUnity(tile.Corners[i]);
                    // The modulo joins the last corner back to the first.
                    var b = ToUnity(tile.Corners[(i + 1) % corners]);
                    if (flip)
                    {
                        var t = b;
                        b = a;
                        a = t;
                    }

                    // Each wedge adds (f + 1)(f + 2) / 2 vertices and f² triangles. With smoothing
                    // 4 that is 15 vertices and 16 triangles, so a hexagon owns 90 vertices.
                    AppendSubdividedFan(centerUnity, a, b, radius, smoothing,
                        positions, normals, uvs, colors, triangles);
                }

                vertexCount[tile.Index] = positions.Count - vertexStart[tile.Index];
            }

            var mesh = new Mesh
            {
                name = "Planete Goldberg",
                // Au-dela de 65535 sommets, le mesh unique exige l'index 32 bits.
                indexFormat = positions.Count > ushort.MaxValue
                    ? UnityEngine.Rendering.IndexFormat.UInt32
                    : UnityEngine.Rendering.IndexFormat.UInt16
            };
            mesh.SetVertices(positions);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetColors(colors);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();

            return new Result
            {
                Mesh = mesh,
                VertexStart = vertexStart,
                VertexCount = vertexCount
            };
        }

        /// <summary>
        /// Subdivise le triangle (centre, a, b) en grille triangulaire en coordonnees
        /// barycentriques : chaque sommet est projete sur la sphere, ce qui ne change pas
        /// la topologie mais arrondit les faces.
        /// </summary>
        private static void AppendSubdividedFan(Vector3 center, Vector3 a, Vector3 b, float radius,
            int frequency,
            List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs,
            List<Color32> colors, List<int> triangles)
        {
            // Indice du sommet de grille aux coordonnees (i, j).
            var rows = new int[frequency + 1][];
            for (int i = 0; i <= frequency; i++)
            {
                rows[i] = new int[i + 1];
                for (int j = 0; j <= i; j++)
                {
                    // The three weights sum to 1. Row 0 is the tile centre, and row f lies on the
                    // edge from a to b.
                    float wc = (float)(frequency - i) / frequency;
                    float wa = (float)(i - j) / frequency;
                    float wb = (float)j / frequency;

                    var dir = (center * wc + a * wa + b * wb).normalized;
                    rows[i][j] = positions.Count;
                    positions.Add(dir * radius);
                    normals.Add(dir);
                    // U holds the centre weight: 1 at the tile centre, 0 on its rim.
                    uvs.Add(new Vector2(wc, 0f));
                    colors.Add(new Color32(255, 255, 255, 255));
                }
            }

            // Triangulation des sommets de grille : pointe vers le centre (wc = 1).
            for (int i = 0; i < frequency; i++)
            {
                for (int j = 0; j <= i; j++)
                {
                    triangles.Add(rows[i][j]);
                    triangles.Add(rows[i + 1][j]);
                    triangles.Add(rows[i + 1][j + 1]);
                }
                // Downward triangles fill the gaps between the i + 1 upward ones of the row, i per
                // row.
                for (int j = 0; j < i; j++)
                {
                    triangles.Add(rows[i][j]);
                    triangles.Add(rows[i + 1][j + 1]);
                    triangles.Add(rows[i][j + 1]);
                }
            }
        }

        /// <summary>
        /// Le produit mixte du centre et des deux premiers coins de la premiere tuile
        /// decide du sens d'enroulement pour tout le maillage, ce qui rend le
        /// back-face culling uniforme.
        /// </summary>
        private static bool NeedsFlip(Tile tile)
        {
            var c = ToUnity(tile.Center);
            var a = ToUnity(tile.Corners[0]);
            var b = ToUnity(tile.Corners[1]);
            // The sign of the scalar triple product tells which way the first corners turn around
            // the outward centre direction. A negative value swaps a and b in every wedge.
            return Vector3.Dot(Vector3.Cross(a - c, b - c), c) < 0f;
        }

        private static Vector3 ToUnity(Vec3 v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
    }
}
