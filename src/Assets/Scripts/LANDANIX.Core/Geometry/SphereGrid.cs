namespace LANDANIX.Core.Geometry
{
    /// <summary>Grille spherique de Goldberg : les tuiles et leur frequence de subdivision.</summary>
    public sealed class SphereGrid
    {
        public int Frequency { get; }
        public Tile[] Tiles { get; }

        public SphereGrid(int frequency, Tile[] tiles) { Frequency = frequency; Tiles = tiles; }

        /// <summary>Tuile dont le centre est le plus proche de la direction donnee.</summary>
        public Tile FindTile(Vec3 direction)
        {
            // Tiles[0] is read first, so Tiles must not be empty. Ties keep the earliest tile.
            // Direction need not be unit length.
            Tile best = Tiles[0];
            double bestDot = double.NegativeInfinity;
            foreach (var tile in Tiles)
            {
                double dot = Vec3.Dot(tile.Center, direction);
                if (dot > bestDot) { bestDot = dot; best = tile; }
            }
            return best;
        }
    }
}
