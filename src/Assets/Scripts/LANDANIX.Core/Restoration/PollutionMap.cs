using System;

namespace LANDANIX.Core.Restoration
{
    /// <summary>
    /// Carte de pollution : grille plate W × H en mètres, une valeur dans [0, 1] par case.
    /// </summary>
    public sealed class PollutionMap
    {
        /// <summary>
        /// Row-major layout, y * Width + x. Every stored value lies in [0, 1].
        /// </summary>
        private readonly float[] _values;

        public int Width { get; }
        public int Height { get; }
        public double CellSize { get; }
        public double MinX { get; }
        public double MinZ { get; }

        /// <summary>Total de pollution au dernier remplissage.</summary>
        public float InitialTotal { get; private set; }

        public PollutionMap(int width, int height, double cellSize, double minX, double minZ)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Carte vide.");
            if (cellSize <= 0.0) throw new ArgumentOutOfRangeException(nameof(cellSize), "Taille de cellule invalide.");
            Width = width; Height = height; CellSize = cellSize; MinX = minX; MinZ = minZ;
            _values = new float[width * height];
        }

        /// <summary>Carte carrée centrée sur l'origine, plafond(taille/cellSize) cases de côté.</summary>
        public static PollutionMap Centred(double size, double cellSize)
        {
            int n = (int)Math.Ceiling(size / cellSize);
            return new PollutionMap(n, n, cellSize, -size * 0.5, -size * 0.5);
        }

        public bool InBounds(int x, int y) { return x >= 0 && y >= 0 && x < Width && y < Height; }

        // Hors plage : lecture 0, ecriture ignoree ; l'ecriture est ramenee dans [0, 1].
        public float this[int x, int y]
        {
            get
            {
                if (!InBounds(x, y)) return 0f;
                return _values[y * Width + x];
            }
            set
            {
                // Writes through the indexer leave InitialTotal unchanged.
                if (InBounds(x, y)) _values[y * Width + x] = Clamp01(value);
            }
        }

        // Somme des valeurs, recomptee a chaque lecture.
        public float Total { get { float sum = 0f; for (int i = 0; i < _values.Length; i++) sum += _values[i]; return sum; } }

        /// <summary>Part nettoyée depuis le dernier remplissage (1 si rien n'était pollué).</summary>
        public float CleanFraction
        {
            get
            {
                if (InitialTotal <= 0f) return 1f;
                // Example: an initial total of 40 with 30 left gives 0.25. Raising values after a
                // fill can make the result negative.
                return 1f - Total / InitialTotal;
            }
        }

        // Remplit toute la carte et fixe le total initial.
        public void Fill(float value)
        {
            float clamped = Clamp01(value);
            for (int i = 0; i < _values.Length; i++) _values[i] = clamped;
            InitialTotal = Total;
        }

        // Remplit les cases du disque et fixe le total initial.
        public void FillDisc(double centreX, double centreZ, double radius, float value)
        {
            ForEachCellInDisc(centreX, centreZ, radius, index => _values[index] = Clamp01(value));
            // This is the total of the whole map, not only the disc, so pollution already outside
            // the disc is counted too.
            InitialTotal = Total;
        }

        // Retire au plus amount par case du disque ; renvoie la quantite retiree.
        public float CleanDisc(double centreX, double centreZ, double radius, float amount)
        {
            float removed = 0f;
            ForEachCellInDisc(centreX, centreZ, radius, index =>
            {
                // No cell goes below zero: a cell holding 0.2, with amount 0.5, gives up 0.2.
                float taken = Math.Min(_values[index], amount);
                _values[index] -= taken;
                removed += taken;
            });
            return removed;
        }

        // Part de la pollution totale situee dans le disque (1 si la carte est propre).
        public float CoverageOf(double centreX, double centreZ, double radius)
        {
            float total = Total;
            // A clean map returns 1 instead of dividing by zero.
            if (total <= 0f) return 1f;

            float inside = 0f;
            ForEachCellInDisc(centreX, centreZ, radius, index => inside += _values[index]);
            return inside / total;
        }

        // Appelle action sur chaque case de la carte dont le centre tombe dans le disque.
        private void ForEachCellInDisc(double centreX, double centreZ, double radius, Action<int> action)
        {
            // These bounds are not clamped. Out-of-map cells are skipped in the loops below, so a
            // disc lying off the map touches nothing.
            int minX = CellX(centreX - radius);
            int maxX = CellX(centreX + radius);
            int minY = CellY(centreZ - radius);
            int maxY = CellY(centreZ + radius);
            double r2 = radius * radius;

            for (int y = minY; y <= maxY; y++)
            {
                if (y < 0 || y >= Height) continue;
                for (int x = minX; x <= maxX; x++)
                {
                    if (x < 0 || x >= Width) continue;
                    // Cell centre. The cell counts as in the disc when this point is within
                    // radius.
                    double wx = MinX + (x + 0.5) * CellSize;
                    double wz = MinZ + (y + 0.5) * CellSize;
                    double dx = wx - centreX, dz = wz - centreZ;
                    if (dx * dx + dz * dz <= r2) action(y * Width + x);
                }
            }
        }

        private int CellX(double worldX) { return (int)Math.Floor((worldX - MinX) / CellSize); }

        private int CellY(double worldZ) { return (int)Math.Floor((worldZ - MinZ) / CellSize); }

        private static float Clamp01(float value)
        {
            if (value < 0f) return 0f;
            if (value > 1f) return 1f;
            return value;
        }
    }
}
