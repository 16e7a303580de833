/*
 * Runs one zone economy through a failed build, a build, a dismantle and forecasts, checking the
 * HUD strings after each step.
 */
using LANDANIX.Core.Economy;
using Xunit;

namespace LANDANIX.Tests
{
    public class EconomyTests
    {
        [Fact]
        public void BuildDismantleAndForecastFollowTheStock()
        {
            var economy = new ZoneEconomy(0.5f);
            var cost = new ResourceAmounts((ResourceKind.Metal, 20f), (ResourceKind.Hydrocarbure, 10f));
            economy.Gain(ResourceKind.Metal, 30f);

            // Pas d'hydrocarbure : rien ne bouge.
            Assert.False(economy.TryBuild(cost));
            // The failed build leaves the stock at 30 M and nothing committed.
            Assert.Equal("30 M", economy.Stock.ToString());
            Assert.Equal("rien", economy.Committed.ToString());

            economy.Gain(ResourceKind.Hydrocarbure, 10f);
            Assert.True(economy.TryBuild(cost));
            // 30 − 20 leaves 10 M. Hydrocarbure falls to 0, and ToString hides zero amounts.
            Assert.Equal("10 M", economy.Stock.ToString());
            Assert.Equal("20 M 10 H", economy.Committed.ToString());

            economy.Dismantle(cost);
            // A recovery rate of 0.5 returns 10 M and 5 H: 10 + 10 = 20 M, 0 + 5 = 5 H.
            Assert.Equal("20 M 5 H", economy.Stock.ToString());
            Assert.Equal("rien", economy.Committed.ToString());

            // Stock 20 + apport 10 : 30 de métal passent, 31 non ; l'eau n'est pas pesée.
            var needed = new ResourceAmounts((ResourceKind.Metal, 30f), (ResourceKind.Eau, 99f));
            var income = new ResourceAmounts((ResourceKind.Metal, 10f));
            // Metal needs 30 against 20 + 10, so nothing is missing. Eau is not named by income,
            // so it is never weighed.
            Assert.Empty(economy.Forecast(needed, income));
            needed[ResourceKind.Metal] = 72f;
            // 72 − (20 + 10) = 42.
            Assert.Equal(new[] { "Metal : il manque 42" }, economy.Forecast(needed, income));
            // A zero income still names Metal, so Metal is weighed and one shortage is reported.
            Assert.Single(economy.Forecast(needed, new ResourceAmounts((ResourceKind.Metal, 0f))));
        }
    }
}
