using System;
using System.Collections.Generic;

namespace LANDANIX.Core.Geometry
{
    // ============================================================================
    // Maillage geodesique.
    // Icosaedre dont chaque triangle est redecoupe en frequence x frequence petits
    // triangles. Les sommets sont reprojetes sur la sphere unite.
    // ============================================================================

    /// <summary>Maillage geodesique : sommets unitaires depuis l'icosaedre subdivise.</summary>
    public sealed class GeodesicMesh
    {
        public readonly Vec3[] Vertices;
        public readonly int[] Faces;

        public GeodesicMesh(Vec3[] vertices, int[] faces) { Vertices = vertices; Faces = faces; }

        public int FaceCount { get { return Faces.Length / 3; } }

        /// <summary>Barycentre non normalise du triangle <paramref name="face"/> ; la normalisation est laissee a l'appelant.</summary>
        public Vec3 FaceCentroid(int face)
        {
            int i = face * 3;
            return (Vertices[Faces[i]] + Vertices[Faces[i + 1]] + Vertices[Faces[i + 2]]) / 3.0;
        }
    }

    /// <summary>Construction du maillage geodesique.</summary>
    public static class GeodesicBuilder
    {
        // Pas de quantification des coordonnees pour fusionner les sommets partages.
        private const double Quantum = 1e-9;

        /// <summary>
        /// Construit l'icosaedre subdivise <paramref name="frequency"/> fois
        /// (1 = 20 faces, 2 = 80, 3 = 180).
        /// </summary>
        /// <param name="frequency">Frequence de subdivision (au moins 1).</param>
        /// <returns>Maillage géodésique de la sphère unitaire.</returns>
        public static GeodesicMesh Build(int frequency)
        {
            if (frequency < 1)
                throw new ArgumentOutOfRangeException(nameof(frequency), "La frequence doit valoir au moins 1.");

            Vec3[] icoVerts = Icosahedron.Vertices();
            int[] icoFaces = Icosahedron.Faces();

            var vertices = new List<Vec3>();
            var lookup = new Dictionary<(long, long, long), int>();
            var faces = new List<int>();

            // Each icosahedron face is subdivided on its own. Points shared with neighbouring
            // faces are merged by Intern.
            for (int f = 0; f < icoFaces.Length; f += 3)
            {
                Vec3 a = icoVerts[icoFaces[f]];
                Vec3 b = icoVerts[icoFaces[f + 1]];
                Vec3 c = icoVerts[icoFaces[f + 2]];

                // Grille des sommets du triangle, reprojetee sur la sphere.
                // Les sommets d'arete sont partages avec les triangles voisins : pas de doublon.
                var idx = new int[frequency + 1][];
                // Row i holds i + 1 points. The weights (frequency - i, i - j, j) always sum to
                // frequency, so Normalized removes the scale. At frequency 2 a face has 1 + 2 + 3
                // = 6 points.
                for (int i = 0; i <= frequency; i++)
                {
                    idx[i] = new int[i + 1];
                    for (int j = 0; j <= i; j++)
                    {
                        Vec3 p = (a * (frequency - i) + b * (i - j) + c * j).Normalized;
                        idx[i][j] = Intern(p, vertices, lookup);
                    }
                }

                // Row i yields i + 1 upward and i downward triangles, 2i + 1 in all, so frequency²
                // per face: 20 × 4 = 80 faces at frequency 2.
                for (int i = 0; i < frequency; i++)
                {
                    // The order (i, j), (i + 1, j), (i + 1, j + 1) follows a, b, c, so each
                    // sub-triangle keeps the parent face's winding. The downward triangle below
                    // keeps it too.
                    for (int j = 0; j <= i; j++)
                    { faces.Add(idx[i][j]); faces.Add(idx[i + 1][j]); faces.Add(idx[i + 1][j + 1]); }
                    for (int j = 0; j < i; j++)
                    { faces.Add(idx[i][j]); faces.Add(idx[i + 1][j + 1]); faces.Add(idx[i][j + 1]); }
                }
            }

            return new GeodesicMesh(vertices.ToArray(), faces.ToArray());
        }

        private static int Intern(Vec3 p, List<Vec3> vertices, Dictionary<(long, long, long), int> lookup)
        {
            // An edge point is computed separately from each face that owns it, and the results
            // may differ in the last bits. Rounding to Quantum gives them the same key. Unit
            // coordinates give keys of at most 1e9, well inside a long.
            var key = ((long)Math.Round(p.X / Quantum), (long)Math.Round(p.Y / Quantum), (long)Math.Round(p.Z / Quantum));
            if (lookup.TryGetValue(key, out int existing)) return existing;

            int id = vertices.Count;
            vertices.Add(p);
            lookup.Add(key, id);
            return id;
        }
    }

    /// <summary>
    /// Goldberg : dual du maillage geodesique. Une cellule par sommet, dont le polygone
    /// relie les centres des triangles adjacents ; les sommets de l'icosaedre donnent
    /// les pentagones.
    /// </summary>
    public static class GoldbergBuilder
    {
        /// <summary>
        /// Tile i is built from geodesic vertex i. Frequency 1 gives 12 pentagonal tiles.
        /// </summary>
        public static SphereGrid Build(int frequency)
        {
            GeodesicMesh poly = GeodesicBuilder.Build(frequency);
            int n = poly.Vertices.Length;

            // Dual : pour chaque sommet, les triangles qui le contiennent (ordre d'assemblage).
            var faceClaims = new List<int>[n];
            var neighbours = new List<int>[n];
            for (int i = 0; i < n; i++)
            {
                faceClaims[i] = new List<int>(6);
                neighbours[i] = new List<int>(6);
            }

            // Five faces claim a vertex at an icosahedron vertex and six claim it elsewhere, so
            // corners and neighbours come out 5 or 6 long.
            for (int f = 0; f < poly.FaceCount; f++)
            {
                int a = poly.Faces[f * 3], b = poly.Faces[f * 3 + 1], c = poly.Faces[f * 3 + 2];
                faceClaims[a].Add(f); faceClaims[b].Add(f); faceClaims[c].Add(f);
                AddOnce(neighbours[a], b); AddOnce(neighbours[a], c);
                AddOnce(neighbours[b], a); AddOnce(neighbours[b], c);
                AddOnce(neighbours[c], a); AddOnce(neighbours[c], b);
            }

            var tiles = new Tile[n];
            for (int i = 0; i < n; i++)
            {
                Vec3 normal = poly.Vertices[i];
                // Both sorts below use this basis, so corners and neighbours share one angular
                // origin and one direction of turn.
                TangentBasis(normal, out Vec3 u, out Vec3 w);

                var cycle = new Vec3[faceClaims[i].Count];
                // Raw centroids sit inside the sphere. Normalizing puts the corners on the unit
                // sphere, like the centres.
                for (int k = 0; k < cycle.Length; k++) cycle[k] = poly.FaceCentroid(faceClaims[i][k]).Normalized;
                SortByAngle(cycle, normal, u, w);

                var around = neighbours[i].ToArray();
                var aroundPos = new Vec3[around.Length];
                for (int k = 0; k < around.Length; k++) aroundPos[k] = poly.Vertices[around[k]];
                SortByAngle(aroundPos, normal, u, w, around);

                tiles[i] = new Tile(i, normal, cycle, around);
            }

            return new SphereGrid(frequency, tiles);
        }

        private static void AddOnce(List<int> list, int value) { if (!list.Contains(value)) list.Add(value); }

        // Repere tangent deterministe a une normale : axe X, ou axe Y si la normale
        // en est trop proche.
        private static void TangentBasis(Vec3 normal, out Vec3 u, out Vec3 w)
        {
            // A pole close to the normal would give a near-zero cross product. Switching to Y when
            // |X| ≥ 0.9 avoids that.
            Vec3 pole = Math.Abs(normal.X) < 0.9 ? new Vec3(1, 0, 0) : new Vec3(0, 1, 0);
            u = Vec3.Cross(normal, pole).Normalized;
            w = Vec3.Cross(normal, u).Normalized;
        }

        // Tri par angle croissant autour de la normale ; payload suit la meme permutation.
        private static void SortByAngle(Vec3[] points, Vec3 center, Vec3 u, Vec3 w, int[] payload = null)
        {
            int n = points.Length;
            var angle = new double[n];
            var order = new int[n];
            for (int i = 0; i < n; i++)
            {
                Vec3 dir = points[i] - center;
                // Angles run from -π to π, measured from u. So u, not the mesh, decides which
                // corner comes first.
                angle[i] = Math.Atan2(Vec3.Dot(dir, w), Vec3.Dot(dir, u));
                order[i] = i;
            }
            // Array.Sort reorders order along with the angle keys. The result is the permutation
            // applied to points and payload.
            Array.Sort(angle, order);

            var sorted = new Vec3[n];
            for (int i = 0; i < n; i++) sorted[i] = points[order[i]];
            Array.Copy(sorted, points, n);

            if (payload != null)
            {
                var moved = new int[n];
                for (int i = 0; i < n; i++) moved[i] = payload[order[i]];
                Array.Copy(moved, payload, n);
            }
        }
    }
}
