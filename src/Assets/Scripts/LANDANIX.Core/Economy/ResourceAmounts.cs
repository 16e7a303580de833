using System.Collections.Generic;

namespace LANDANIX.Core.Economy
{
    /// <summary>
    /// Quantités par ressource, modifiées en place. Une ressource jamais nommée vaut 0.
    /// </summary>
    public sealed class ResourceAmounts
    {
        /// <summary>
        /// The key set grows only through the indexer setter, zero amounts included; nothing here
        /// removes a key.
        /// </summary>
        private readonly Dictionary<ResourceKind, float> _amounts = new Dictionary<ResourceKind, float>();

        public ResourceAmounts(params (ResourceKind Kind, float Amount)[] amounts)
        {
            // Uses +=, so a kind listed twice is summed: (Metal, 5) and (Metal, 3) give 8.
            foreach (var (kind, amount) in amounts) this[kind] += amount;
        }

        public float this[ResourceKind kind]
        {
            get { return _amounts.TryGetValue(kind, out float amount) ? amount : 0f; }
            // Writing any value, zero included, makes the kind appear in Kinds.
            set { _amounts[kind] = value; }
        }

        // Ressources nommees, meme a zero.
        internal IEnumerable<ResourceKind> Kinds { get { return _amounts.Keys; } }

        /// <summary>Ajoute <paramref name="other"/> en place.</summary>
        public void Add(ResourceAmounts other)
        {
            foreach (var kind in other.Kinds) this[kind] += other[kind];
        }

        /// <summary>Nouvel ensemble, chaque quantité multipliée par <paramref name="factor"/>.</summary>
        public ResourceAmounts Scaled(float factor)
        {
            var scaled = new ResourceAmounts();
            foreach (var kind in Kinds) scaled[kind] = this[kind] * factor;
            return scaled;
        }

        /// <summary>Forme du HUD : « 20 M 15 H », ou « rien ».</summary>
        public override string ToString()
        {
            var parts = new List<string>();
            // The zero test is on the raw value, so 0.4 still prints, as "0 M". Kinds other than
            // these three are not shown.
            if (this[ResourceKind.Metal] != 0f) parts.Add($"{this[ResourceKind.Metal]:F0} M");
            if (this[ResourceKind.Hydrocarbure] != 0f) parts.Add($"{this[ResourceKind.Hydrocarbure]:F0} H");
            if (this[ResourceKind.Eau] != 0f) parts.Add($"{this[ResourceKind.Eau]:F0} E");
            return parts.Count == 0 ? "rien" : string.Join(" ", parts);
        }
    }
}
