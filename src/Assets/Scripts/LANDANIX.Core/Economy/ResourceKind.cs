namespace LANDANIX.Core.Economy
{
    /// <summary>Les ressources d'une zone : le métal des déchets, l'hydrocarbure et l'eau produits sur place.</summary>
    public enum ResourceKind
    {
        /// <summary>
        /// A kind appears on the HUD only if ResourceAmounts.ToString prints it.
        /// </summary>
        Metal,
        Hydrocarbure,
        Eau,
    }
}
