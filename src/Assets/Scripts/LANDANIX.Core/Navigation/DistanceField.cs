using System;
using System.Collections.Generic;
using LANDANIX.Core.Geometry;

namespace LANDANIX.Core.Navigation
{
    // ============================================================================
    // Champ de distances vers une source (Dijkstra sur la grille d'obstacles).
    //
    // On obtient la distance de CHAQUE cellule en une fois, puis un robot n'a qu'a
    // descendre le long du gradient. Grille 8-connexe, diagonales ponderees par √2,
    // pas de passage en coupant un angle bloque.
    // ============================================================================

    /// <summary>
    /// Distance de chaque cellule à une source fixe.
    /// </summary>
    public sealed class DistanceField
    {
        private readonly float[] _distance; // index y*Width+x ; +Inf = inaccessible

        public ObstacleGrid Grid { get; private set; }
        public Cell Source { get; private set; }

        private DistanceField(ObstacleGrid grid, Cell source, float[] distance)
        {
            Grid = grid;
            Source = source;
            _distance = distance;
        }

        public float DistanceAt(int x, int y)
        {
            if (!Grid.InBounds(x, y)) return float.PositiveInfinity;
            return _distance[y * Grid.Width + x];
        }

        public float DistanceAt(Cell cell) { return DistanceAt(cell.X, cell.Y); }

        public bool IsReachable(int x, int y) { return !float.IsPositiveInfinity(DistanceAt(x, y)); }

        /// <summary>Champ de distances de Dijkstra sur <paramref name="grid"/> depuis <paramref name="source"/>.</summary>
        /// <param name="grid">Grille d'obstacles.</param>
        /// <param name="source">Cellule source.</param>
        public static DistanceField From(ObstacleGrid grid, Cell source)
        {
            if (grid == null) throw new ArgumentNullException(nameof(grid));

            // Every cell starts unreachable. Only cells connected to the source get a finite
            // value.
            int n = grid.Width * grid.Height;
            var distance = new float[n];
            for (int i = 0; i < n; i++) distance[i] = float.PositiveInfinity;

            var field = new DistanceField(grid, source, distance);
            // IsBlocked is also true out of range, so a blocked or out-of-range source returns the
            // all-infinite field before any index is computed from it.
            if (grid.IsBlocked(source.X, source.Y)) return field;

            // A cell may be pushed several times, with ever smaller keys. Stale copies are skipped
            // on pop rather than removed.
            var queue = new MinHeap(n);
            distance[source.Y * grid.Width + source.X] = 0f;
            queue.Push(source.Y * grid.Width + source.X, 0f);

            float cardinalStep = (float)grid.CellSize;
            // Example: a CellSize of 0.5 gives steps of 0.5 and about 0.707.
            float diagonalStep = (float)(grid.CellSize * Math.Sqrt(2.0));

            while (queue.TryPop(out int current, out float key))
            {
                if (key > distance[current]) continue; // entree perimee

                int cx = current % grid.Width;
                int cy = current / grid.Width;

                for (int i = 0; i < 8; i++)
                {
                    int nx = cx + OffsetX[i];
                    int ny = cy + OffsetY[i];
                    // Out-of-range neighbours read as blocked, so the grid border needs no
                    // separate bounds check.
                    if (grid.IsBlocked(nx, ny)) continue;

                    bool diagonal = i >= 4;
                    // Pas de contournement par un angle vif : les deux cotes adjacents doivent etre libres.
                    if (diagonal && (grid.IsBlocked(cx + OffsetX[i], cy) || grid.IsBlocked(cx, cy + OffsetY[i]))) continue;

                    int neighbour = ny * grid.Width + nx;
                    // Here key equals distance[current], since stale entries were skipped above.
                    float candidate = key + (diagonal ? diagonalStep : cardinalStep);
                    if (candidate < distance[neighbour])
                    {
                        distance[neighbour] = candidate;
                        queue.Push(neighbour, candidate);
                    }
                }
            }

            return field;
        }

        // Les huit voisins : quatre cardinaux puis quatre diagonaux.
        private static readonly int[] OffsetX = { 1, -1, 0, 0, 1, 1, -1, -1 };
        /// <summary>
        /// The index i and the test i &gt;= 4 depend on this order, and both tables must stay
        /// aligned.
        /// </summary>
        private static readonly int[] OffsetY = { 0, 0, 1, -1, 1, -1, 1, -1 };

        // Pas vers le voisin de plus petite distance ; faux a la source, hors d'atteinte
        // ou quand aucun voisin n'est plus proche.
        public bool TryStepTowardsSource(int x, int y, out Cell next)
        {
            next = new Cell(x, y);
            float here = DistanceAt(x, y);
            // A distance of 0 is the source itself.
            if (float.IsPositiveInfinity(here) || here <= 0f) return false;

            float bestDistance = here;
            bool found = false;
            for (int i = 0; i < 8; i++)
            {
                int nx = x + OffsetX[i];
                int ny = y + OffsetY[i];
                if (Grid.IsBlocked(nx, ny)) continue;
                // This is the same corner rule as in From, so the descent takes only moves that
                // Dijkstra counted.
                if (i >= 4 && (Grid.IsBlocked(x + OffsetX[i], y) || Grid.IsBlocked(x, y + OffsetY[i]))) continue;

                float candidate = DistanceAt(nx, ny);
                // Strict comparison: among equally close neighbours, the first in offset order
                // wins, cardinals before diagonals.
                if (candidate < bestDistance)
                {
                    bestDistance = candidate;
                    next = new Cell(nx, ny);
                    found = true;
                }
            }

            return found;
        }

        // Chemin du depart jusqu'a la source, depart compris. Faux si le depart est
        // inaccessible ou si la descente echoue (boucle bornee a W×H+1 pas).
        /// <param name="from">Cellule de depart.</param>
        /// <param name="path">Chemin résultant.</param>
        public bool TryBuildPath(Cell from, List<Cell> path)
        {
            path.Clear();
            if (!IsReachable(from.X, from.Y)) return false;

            Cell current = from;
            path.Add(current);
            // Each step moves to a strictly smaller distance, so no cell repeats and W × H steps
            // are enough.
            int safety = Grid.Width * Grid.Height + 1;
            while (DistanceAt(current) > 0f && safety-- > 0)
            {
                // On failure, the cells found so far stay in path.
                if (!TryStepTowardsSource(current.X, current.Y, out Cell step)) return false;
                current = step;
                path.Add(current);
            }

            return safety > 0;
        }

        /// <summary>Tas binaire min sur des indices de cellules.</summary>
        private sealed class MinHeap
        {
            private int[] _items;
            private float[] _keys;
            private int _count;

            /// <summary>
            /// Starts at a quarter of the cell count, at least 16, and doubles when full.
            /// </summary>
            public MinHeap(int capacity) { _items = new int[Math.Max(16, capacity / 4)]; _keys = new float[_items.Length]; }

            public void Push(int item, float key)
            {
                if (_count == _items.Length) { Array.Resize(ref _items, _count * 2); Array.Resize(ref _keys, _count * 2); }
                int i = _count++;
                _items[i] = item; _keys[i] = key;
                while (i > 0)
                {
                    int parent = (i - 1) / 2;
                    // Heap order: a parent's key is never larger than its children's.
                    if (_keys[parent] <= _keys[i]) break;
                    Swap(parent, i);
                    i = parent;
                }
            }

            public bool TryPop(out int item, out float key)
            {
                if (_count == 0) { item = 0; key = 0f; return false; }
                item = _items[0]; key = _keys[0];
                _count--;
                _items[0] = _items[_count]; _keys[0] = _keys[_count];
                int i = 0;
                while (true)
                {
                    int left = i * 2 + 1, right = left + 1, smallest = i;
                    if (left < _count && _keys[left] < _keys[smallest]) smallest = left;
                    if (right < _count && _keys[right] < _keys[smallest]) smallest = right;
                    if (smallest == i) break;
                    Swap(smallest, i);
                    i = smallest;
                }
                return true;
            }

            private void Swap(int a, int b)
            {
                int tempItem = _items[a]; _items[a] = _items[b]; _items[b] = tempItem;
                float tempKey = _keys[a]; _keys[a] = _keys[b]; _keys[b] = tempKey;
            }
        }
    }
}
