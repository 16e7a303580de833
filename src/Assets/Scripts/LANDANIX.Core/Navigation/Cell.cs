namespace LANDANIX.Core.Navigation
{
    /// <summary>Case de la grille d'obstacles.</summary>
    public readonly struct Cell
    {
        public int X { get; }
        public int Y { get; }

        /// <summary>
        /// X is the column and Y the row. No bounds are checked here.
        /// </summary>
        public Cell(int x, int y) { X = x; Y = y; }
    }
}
