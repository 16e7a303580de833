using System;

namespace LANDANIX.Core.Geometry
{
    /// <summary>Icosaedre regulier inscrit dans la sphere unite, base du maillage geodesique.</summary>
    public static class Icosahedron
    {
        /// <summary>Les 12 sommets : permutations circulaires de (0, ±1, ±phi), normalisees.</summary>
        public static Vec3[] Vertices()
        {
            // t is the golden ratio, about 1.618. Each raw vertex has length √(1 + t²), about
            // 1.902, before normalizing.
            double t = (1.0 + Math.Sqrt(5.0)) * 0.5;
            var raw = new[]
            {
                new Vec3(-1, t, 0), new Vec3(1, t, 0), new Vec3(-1, -t, 0), new Vec3(1, -t, 0),
                new Vec3(0, -1, t), new Vec3(0, 1, t), new Vec3(0, -1, -t), new Vec3(0, 1, -t),
                new Vec3(t, 0, -1), new Vec3(t, 0, 1), new Vec3(-t, 0, -1), new Vec3(-t, 0, 1),
            };
            for (int i = 0; i < raw.Length; i++) raw[i] = raw[i].Normalized;
            return raw;
        }

        /// <summary>Les 20 triangles, trois indices chacun, tous enroules dans le meme sens vus de l'exterieur.</summary>
        public static int[] Faces()
        {
            // The index order sets each face's winding, and GeodesicBuilder passes that winding to
            // every sub-triangle.
            return new[]
            {
                0, 11, 5, 0, 5, 1, 0, 1, 7, 0, 7, 10, 0, 10, 11,
                1, 5, 9, 5, 11, 4, 11, 10, 2, 10, 7, 6, 7, 1, 8,
                3, 9, 4, 3, 4, 2, 3, 2, 6, 3, 6, 8, 3, 8, 9,
                4, 9, 5, 2, 4, 11, 6, 2, 10, 8, 6, 7, 9, 8, 1,
            };
        }
    }
}
