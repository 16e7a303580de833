using System.Collections.Generic;

namespace LANDANIX.Core.Navigation
{
    // ============================================================================
    // Lissage visuel d'un chemin case par case : depuis chaque point retenu, on saute
    // a la case la plus lointaine du chemin encore en visibilite directe.
    // ============================================================================

    /// <summary>
    /// Lissage d'un chemin par visibilité directe sur la grille d'obstacles.
    /// </summary>
    public static class PathSmoother
    {
        // Applique EN PLACE ; les chemins de moins de trois cases restent tels quels.
        /// <param name="grid">Grille d'obstacles.</param>
        /// <param name="path">Chemin à lisser.</param>
        public static void Smooth(ObstacleGrid grid, List<Cell> path)
        {
            // A null grid or path, or fewer than three cells, leaves the path untouched.
            if (grid == null || path == null || path.Count < 3) return;

            var smoothed = new List<Cell>(path.Count);
            smoothed.Add(path[0]);
            int keep;
            for (int i = 0; i < path.Count - 1; i = keep)
            {
                keep = i + 1; // case la plus lointaine encore visible
                // The scan starts from the far end, so the first visible cell is the farthest.
                // Each kept point can cost up to Count line-of-sight traces.
                for (int j = path.Count - 1; j > i + 1; j--)
                {
                    if (grid.HasLineOfSight(path[i], path[j])) { keep = j; break; }
                }
                // keep is always past i, so the loop always advances, and the last cell is always
                // added.
                smoothed.Add(path[keep]);
            }
            path.Clear();
            path.AddRange(smoothed);
        }
    }
}
