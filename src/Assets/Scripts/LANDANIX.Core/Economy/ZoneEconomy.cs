using System.Collections.Generic;

namespace LANDANIX.Core.Economy
{
    /// <summary>
    /// Bilan en stocks d'une zone : ce qu'elle détient, ce qui est immobilisé dans
    /// les constructions, et si ce qui reste à bâtir peut encore être payé.
    /// </summary>
    public sealed class ZoneEconomy
    {
        /// <summary>
        /// Fraction of a cost returned by Dismantle: a rate of 0.5 on a cost of 20 Metal gives back
        /// 10.
        /// </summary>
        private readonly float _recoveryRate;

        /// <summary>Ce que la zone détient.</summary>
        public ResourceAmounts Stock { get; } = new ResourceAmounts();

        /// <summary>Ce qui est immobilisé dans les constructions en place.</summary>
        public ResourceAmounts Committed { get; } = new ResourceAmounts();

        /// <param name="recoveryRate">Part du coût rendue au démontage.</param>
        public ZoneEconomy(float recoveryRate) { _recoveryRate = recoveryRate; }

        public void Gain(ResourceKind kind, float amount) { Stock[kind] += amount; }

        /// <summary>Vrai si le stock couvre chaque quantité du coût.</summary>
        public bool CanAfford(ResourceAmounts cost)
        {
            // Only kinds named in the cost are checked. A kind absent from the stock reads 0.
            foreach (var kind in cost.Kinds)
                if (Stock[kind] < cost[kind]) return false;
            return true;
        }

        /// <summary>Paie le coût et l'immobilise ; faux, sans rien changer, s'il n'est pas couvert.</summary>
        public bool TryBuild(ResourceAmounts cost)
        {
            // Checked before any change, so a refusal leaves Stock and Committed as they were.
            if (!CanAfford(cost)) return false;
            Stock.Add(cost.Scaled(-1f));
            Committed.Add(cost);
            return true;
        }

        /// <summary>Libère le coût immobilisé et en rend la part de récupération au stock.</summary>
        public void Dismantle(ResourceAmounts cost)
        {
            // Committed drops by the full cost, whatever the recovery rate.
            Committed.Add(cost.Scaled(-1f));
            Stock.Add(cost.Scaled(_recoveryRate));
        }

        /// <summary>
        /// Pénuries : pour chaque ressource que <paramref name="income"/> nomme (son apport
        /// est fini et connu), ce qui manque quand le besoin dépasse stock plus apport.
        /// Les autres ressources sont produites dans la zone et ne sont pas pesées.
        /// </summary>
        public List<string> Forecast(ResourceAmounts needed, ResourceAmounts income)
        {
            var shortages = new List<string>();
            foreach (var kind in income.Kinds)
            {
                // Example: need 50, stock 20, income 10 gives "il manque 20". A zero or negative
                // result is not reported.
                float missing = needed[kind] - (Stock[kind] + income[kind]);
                if (missing > 0f) shortages.Add($"{kind} : il manque {missing:F0}");
            }
            return shortages;
        }
    }
}
