namespace LANDANIX.Core.Geometry
{
    /// <summary>Tuile de la grille de Goldberg : un hexagone, ou un pentagone sur un sommet de l'icosaedre.</summary>
    public sealed class Tile
    {
        /// <summary>
        /// As built by GoldbergBuilder, this is the tile's position in SphereGrid.Tiles, the value
        /// stored in Neighbours.
        /// </summary>
        public int Index { get; }
        /// <summary>Normale unitaire au centre de la tuile.</summary>
        public Vec3 Center { get; }
        /// <summary>Coins unitaires, tries par angle autour du centre.</summary>
        public Vec3[] Corners { get; }
        /// <summary>Indices des tuiles voisines, dans le meme ordre angulaire.</summary>
        public int[] Neighbours { get; }

        /// <summary>
        /// With GoldbergBuilder, the corner count is 5 at icosahedron vertices and 6 elsewhere.
        /// </summary>
        public bool IsPentagon { get { return Corners.Length == 5; } }

        public Tile(int index, Vec3 center, Vec3[] corners, int[] neighbours)
        {
            Index = index; Center = center; Corners = corners; Neighbours = neighbours;
        }
    }
}
