using System;

namespace LANDANIX.Core.Navigation
{
    // ============================================================================
    // Grille d'obstacles plate : maille carree W*H, chaque case opaque ou libre.
    // ============================================================================

    /// <summary>
    /// Grille plate W × H en mètres, chaque case bloquée ou traversable.
    /// </summary>
    public sealed class ObstacleGrid
    {
        /// <summary>
        /// Row-major layout: cell (x, y) is at y * Width + x.
        /// </summary>
        private readonly bool[] _blocked;

        public int Width { get; private set; }
        public int Height { get; private set; }
        public double CellSize { get; private set; }
        public double MinX { get; private set; }
        public double MinZ { get; private set; }

        public ObstacleGrid(int width, int height, double cellSize, double minX, double minZ)
        {
            if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException(nameof(width), "Grille vide.");
            if (cellSize <= 0.0) throw new ArgumentOutOfRangeException(nameof(cellSize), "Taille de cellule invalide.");
            Width = width; Height = height; CellSize = cellSize; MinX = minX; MinZ = minZ;
            _blocked = new bool[width * height];
        }

        /// <summary>Grille carrée centrée sur l'origine, plafond(taille/cellSize) cases de côté.</summary>
        /// <param name="size">Taille de la zone à couvrir.</param>
        /// <param name="cellSize">Pas de la grille.</param>
        public static ObstacleGrid Centred(double size, double cellSize)
        {
            // Example: size 10 with cellSize 3 gives 4 cells a side, spanning -5 to 7, so the grid
            // extends 2 past the far edge. A size of 0 gives 0 cells, and the constructor throws.
            int n = (int)Math.Ceiling(size / cellSize);
            return new ObstacleGrid(n, n, cellSize, -size * 0.5, -size * 0.5);
        }

        public bool InBounds(int x, int y) { return x >= 0 && y >= 0 && x < Width && y < Height; }

        // Hors plage = bloque.
        public bool IsBlocked(int x, int y) { return !InBounds(x, y) || _blocked[y * Width + x]; }

        /// <summary>
        /// Out-of-range writes are ignored, matching IsBlocked, which reads such cells as blocked.
        /// </summary>
        public void SetBlocked(int x, int y, bool blocked) { if (InBounds(x, y)) _blocked[y * Width + x] = blocked; }

        /// <summary>Débloque toutes les cases.</summary>
        public void Clear() { Array.Clear(_blocked, 0, _blocked.Length); }

        // Nombre de cases bloquees, recompte a chaque lecture.
        public int BlockedCount { get { int n = 0; for (int i = 0; i < _blocked.Length; i++) if (_blocked[i]) n++; return n; } }

        // Case contenant le point monde, ramenee dans la grille.
        public Cell WorldToCell(double x, double z)
        {
            // Example: MinX -5 and CellSize 1 put x = 0.3 in cell 5. Points outside are clamped to
            // the edge cell, not rejected.
            int cx = (int)Math.Floor((x - MinX) / CellSize);
            int cy = (int)Math.Floor((z - MinZ) / CellSize);
            if (cx < 0) cx = 0; else if (cx >= Width) cx = Width - 1;
            if (cy < 0) cy = 0; else if (cy >= Height) cy = Height - 1;
            return new Cell(cx, cy);
        }

        // Centre monde de la case.
        public void CellToWorld(int x, int y, out double worldX, out double worldZ)
        {
            // Example: cell 0 with MinX -5 and CellSize 1 has its centre at -4.5.
            worldX = MinX + (x + 0.5) * CellSize;
            worldZ = MinZ + (y + 0.5) * CellSize;
        }

        // Bloque les cases dont le centre tombe dans le disque.
        public void BlockDisc(double centreX, double centreZ, double radius)
        {
            // The corners are clamped, so a disc reaching past the grid tests only the cells
            // inside it. The centre-distance test still decides each cell.
            Cell min = WorldToCell(centreX - radius, centreZ - radius);
            Cell max = WorldToCell(centreX + radius, centreZ + radius);
            double r2 = radius * radius;

            for (int y = min.Y; y <= max.Y; y++)
                for (int x = min.X; x <= max.X; x++)
                {
                    CellToWorld(x, y, out double wx, out double wz);
                    double dx = wx - centreX, dz = wz - centreZ;
                    if (dx * dx + dz * dz <= r2) SetBlocked(x, y, true);
                }
        }

        // Bloque toutes les cases du rectangle.
        public void BlockRectangle(double minX, double minZ, double maxX, double maxZ)
        {
            if (!Overlaps(minX, minZ, maxX, maxZ)) return;
            Cell lo = WorldToCell(minX, minZ), hi = WorldToCell(maxX, maxZ);
            for (int y = lo.Y; y <= hi.Y; y++)
                for (int x = lo.X; x <= hi.X; x++) SetBlocked(x, y, true);
        }

        // Libere toutes les cases du rectangle.
        public void ClearRectangle(double minX, double minZ, double maxX, double maxZ)
        {
            if (!Overlaps(minX, minZ, maxX, maxZ)) return;
            Cell lo = WorldToCell(minX, minZ), hi = WorldToCell(maxX, maxZ);
            for (int y = lo.Y; y <= hi.Y; y++)
                for (int x = lo.X; x <= hi.X; x++) SetBlocked(x, y, false);
        }

        // Vrai si le rectangle touche la grille : hors d'elle, WorldToCell le ramenerait sur un bord.
        private bool Overlaps(double minX, double minZ, double maxX, double maxZ)
        {
            // The near edge is inclusive. The far edge is exclusive, since a point there would
            // only be clamped back onto the last cell.
            return maxX >= MinX && maxZ >= MinZ && minX < MinX + Width * CellSize && minZ < MinZ + Height * CellSize;
        }

        // Visibilite directe par un trace de Bresenham : si UNE case du trace est
        // bloquee, la visibilite est coupee.
        public bool HasLineOfSight(Cell from, Cell to)
        {
            // Blocked endpoints, out-of-range ones included, have no line of sight.
            if (IsBlocked(from.X, from.Y) || IsBlocked(to.X, to.Y)) return false;

            int x0 = from.X, y0 = from.Y;
            int dx = Math.Abs(to.X - from.X), dy = Math.Abs(to.Y - from.Y);
            int sx = to.X > from.X ? 1 : -1;
            int sy = to.Y > from.Y ? 1 : -1;
            int err = dx - dy;

            // Each iteration moves along one axis only, so the trace is 4-connected and cannot
            // slip diagonally between two blocked cells.
            while (x0 != to.X || y0 != to.Y)
            {
                if (err * 2 > -dy && dx > 0) { err -= dy; x0 += sx; }
                else if (dy > 0) { err += dx; y0 += sy; }
                else break; // garde : aucune avancee possible
                // The start cell was checked above, and the target is tested again as the last
                // step.
                if (IsBlocked(x0, y0)) return false;
            }

            return true;
        }
    }
}
