/*
 * Drives the Bac_Restauration scene end to end through a Host, checking metal earned per delivered
 * waste, machine placement rules and prices, map cleaning and resource output, dismantling refunds
 * and the completion forecast. xUnit builds a new instance for each test, so the field
 * initializers load a fresh scene and then look up its SandboxZone and SandboxRestoration. Private
 * state is read and inspector settings are written by reflection through Start. Most checks read
 * the restoration report from the second label. Restart applies settings before pressing reset,
 * and Tap turns a ground point into a screen click followed by one frame.
 */
using System.Linq;
using LANDANIX.Core.Economy;
using LANDANIX.Core.Restoration;
using LANDANIX.Example;
using LANDANIX.Sandbox;
using UnityEngine;
using Xunit;

namespace LANDANIX.Tests
{
    public class RestorationSceneTests
    {
        /// <summary>
        /// Initializers run in declaration order, so the scene is loaded and stepped one frame
        /// before the two FindObjectOfType lookups below run.
        /// </summary>
        private readonly Host _host = Start.Scene("Bac_Restauration");
        private readonly SandboxZone _zone = Object.FindObjectOfType<SandboxZone>();
        private readonly SandboxRestoration _restoration = Object.FindObjectOfType<SandboxRestoration>();

        /// <summary>
        /// Read by reflection on every access rather than cached, so each check sees whatever
        /// economy the restoration holds at that moment.
        /// </summary>
        private ZoneEconomy Economy => Start.Field<ZoneEconomy>(_restoration, "_economy");
        private float Metal => Economy.Stock[ResourceKind.Metal];
        /// <summary>
        /// The restoration status is the second label; the first label carries the robot control
        /// line checked in the forecast test.
        /// </summary>
        private string Report => _host.Labels[1];
        /// <summary>
        /// Takes the last button whose text starts with the prefix, so a prefix shared by several
        /// buttons resolves to the latest one; Last throws if none matches.
        /// </summary>
        private bool Enabled(string button) => _host.Buttons.Last(b => b.Text.StartsWith(button)).Enabled;

        /// <summary>Réglages de l'inspecteur, puis « Réinit. ».</summary>
        private void Restart(params (string Field, object Value)[] settings)
        {
            // Settings are written before the reset button is pressed, since the reset is what
            // puts them into effect.
            foreach (var (field, value) in settings) Start.Set(_restoration, field, value);
            _host.Button("Réinit.");
        }

        private void Tap(float x, float z)
        {
            // Targets lie on the ground plane at y = 0; the single frame after the click lets the
            // scene handle it before the report is read.
            Vector2 at = Start.ScreenOf(new Vector3(x, 0f, z));
            _host.Click(at.x, at.y);
            _host.Frames(1);
        }

        [Fact]
        public void DeliveredWastePaysCollecteursAndResetBringsTheWasteBack()
        {
            Assert.Equal(1, _zone.RobotCount);
            Assert.False(Enabled("+ Collecteur"));
            _host.Until(() => _zone.Collected >= 10, 3000);
            // Each delivered waste pays 0.8 metal, compared to three decimals: 10 wastes give 8 M.
            Assert.Equal(_zone.Collected * 0.8f, Metal, 3);

            _host.Button("+ Collecteur");
            Assert.Equal(2, _zone.RobotCount);
            // Buying a collector locks 8 M, shown as immobilised: with 10 wastes delivered the
            // stock drops from 8 to 0.
            Assert.Contains("Immobilisé : 8 M", Report);
            Assert.Equal(_zone.Collected * 0.8f - 8f, Metal, 3);
            // Recyclé en charge : son déchet reste dans la zone.
            _host.Until(() => Start.Field<bool[]>(_zone, "_robotCarrying")[1], 900);
            _host.Button("− Collecteur");
            Assert.Equal(1, _zone.RobotCount);
            bool carrying = Start.Field<bool[]>(_zone, "_robotCarrying")[0];
            // Waste is conserved: each one is on the ground, delivered, or in robot 0's load, so
            // the load of the removed robot went back to the ground.
            Assert.Equal(_zone.WasteTotal, _zone.WasteRemaining + _zone.Collected + (carrying ? 1 : 0));
            Assert.Contains("Immobilisé : rien", Report);
            // Removing the collector returns half its price, so the buy and remove round trip
            // costs 4 of the 8 M.
            Assert.Equal(_zone.Collected * 0.8f - 4f, Metal, 3);

            // Réinit. : le métal rapporté repart au sol avec ses déchets.
            _host.Button("Réinit.");
            // Reset takes back all earned metal, and every waste is on the ground again with a
            // single robot.
            Assert.Equal(0f, Metal);
            Assert.Equal(_zone.WasteTotal, _zone.WasteRemaining);
            Assert.Equal(1, _zone.RobotCount);
            Assert.Contains("Zone encore achevable.", Report);
        }

        [Fact]
        public void MachinesArePlacedOnlyWhereTheRulesAllowAndWhenPaid()
        {
            Restart(("_startingMetal", 50f));
            // The purifier stays off with metal alone; it is placed only after hydrocarbons are
            // granted further down.
            Assert.False(Enabled("Épurateur"));
            _host.Button("Dépollueur");
            Assert.Contains("POSE ARMÉE — Depollueur", Report);

            // (-32, 30) is water: refused for a depolluter and a pump, accepted for a purifier,
            // while the pump's bank spot (-2, 30) lies beside it.
            Tap(-32f, 30f);
            Assert.Contains("Un Depollueur ne se pose pas dans l'eau.", Report);
            Tap(20f, 10f);
            Assert.Contains("Depollueur posé.", Report);
            Tap(20f, -10f);
            Tap(0f, -20f);
            Tap(-20f, -10f);
            // At 15 M each, three depolluters fit in 50 M and the fourth is refused: 50 − 3 × 15 =
            // 5.
            Assert.Contains("Pas les moyens : Depollueur coûte 15 M.", Report);
            Assert.Equal(5f, Metal);
            Assert.Contains("Machines 3", Report);

            Restart(("_startingMetal", 60f));
            _host.Button("Pompe");
            Tap(-10f, -30f);
            Assert.Contains("Une pompe doit être au bord de l'eau.", Report);
            Tap(-32f, 30f);
            Assert.Contains("Une pompe se pose sur la berge, pas dans l'eau.", Report);
            Tap(-2f, 30f);
            Assert.Contains("Pompe posé.", Report);
            // The pump costs 18 M: 60 − 18 = 42.
            Assert.Equal(42f, Metal);

            // The purifier also spends hydrocarbons; the 15 granted here are spent on placing it,
            // checked as below 1 rather than exactly zero.
            Economy.Gain(ResourceKind.Hydrocarbure, 15f);
            _host.Frames(1);
            _host.Button("Épurateur");
            Tap(-10f, -30f);
            Assert.Contains("Un épurateur doit atteindre l'eau.", Report);
            // A refused placement leaves the metal untouched.
            Assert.Equal(42f, Metal);
            Tap(-32f, 30f);
            Assert.Contains("Epurateur posé.", Report);
            // The purifier costs 20 M: 42 − 20 = 22.
            Assert.Equal(22f, Metal);
            Assert.True(Economy.Stock[ResourceKind.Hydrocarbure] < 1f);
        }

        [Fact]
        public void MachinesCleanTheMapsAndMakeResourcesUpToTheirCaps()
        {
            // A fast clean rate and a 40-unit machine radius make effects show within tens of
            // frames.
            Restart(("_startingMetal", 100f), ("_cleanRate", 0.2f), ("_machineRadius", 40f), ("_eauParPompe", 10f));
            var soil = Start.Field<PollutionMap>(_restoration, "_soil");
            var texture = (Texture2D)Start.Field<Material>(_restoration, "_mapInstance").GetTexture("_BaseMap");
            // Row-major index into the soil map, which the texture's pixels share: the centre cell
            // plus 10 columns and minus 5 rows, two world units per cell. For a 100 × 100 map it
            // is 60 + 45 × 100 = 4560.
            int cell = soil.Width / 2 + 10 + (soil.Height / 2 - 5) * soil.Width; // (20, -10)
            Color32 before = texture.GetPixels32()[cell];

            _host.Button("Dépollueur");
            Tap(20f, -10f);
            _host.Frames(30);
            Assert.True(Economy.Stock[ResourceKind.Hydrocarbure] > 0f);
            Assert.True(soil.CleanFraction > 0f);
            // The map texture follows the cleaned soil, so the pixel under the depolluter changes
            // colour.
            Assert.NotEqual(before, texture.GetPixels32()[cell]);

            // L'eau est sale : la pompe ne donne rien.
            _host.Button("Pompe");
            Tap(-2f, 30f);
            _host.Frames(30);
            // The pump yields no water while the water map is dirty.
            Assert.Equal(0f, Economy.Stock[ResourceKind.Eau]);
            _host.Button("Épurateur");
            Tap(-32f, 30f);
            Assert.Contains("Epurateur posé.", Report);
            _host.Frames(300);
            Assert.True(Start.Field<PollutionMap>(_restoration, "_water").CleanFraction > 0.5f);
            // Exact values after 300 frames: hydrocarbons stop at 45 and water at 30 instead of
            // still rising.
            Assert.Equal(45f, Economy.Stock[ResourceKind.Hydrocarbure]);
            Assert.Equal(30f, Economy.Stock[ResourceKind.Eau]);

            _host.Button("Irrigateur");
            Tap(10f, 0f);
            _host.Frames(30);
            Assert.True(Start.Field<PollutionMap>(_restoration, "_arid").CleanFraction > 0f);
            // The irrigator cleans the arid map by spending water and is drawn with the shared
            // Machine mesh and its own material.
            Assert.True(Economy.Stock[ResourceKind.Eau] < 30f);
            Assert.Contains(_host.DrawCalls, call => call.Mesh == "Machine" && call.Material == "Irrigateur");
        }

        [Fact]
        public void DismantlingRefundsTheShareAndLeavesABase()
        {
            Restart(("_startingMetal", 40f));
            _host.Button("Dépollueur");
            Tap(20f, -10f);
            Assert.Equal(25f, Metal);

            _host.Button("Démonter");
            Assert.Contains("DÉMONTAGE ARMÉ", Report);
            Tap(21f, -9f);
            // Dismantling refunds half the 15 M price: 25 + 7.5 = 32.5; the tap one unit off each
            // axis still hits the machine.
            Assert.Equal(32.5f, Metal);
            Assert.Contains("Machines 0", Report);
            // The removed machine leaves one permanent base, counted as 13 m² of lost soil and
            // drawn as a single Base instance.
            Assert.Contains("Bases coulées : 1   sol perdu à jamais : 13 m²", Report);
            Assert.Contains(_host.DrawCalls, call => call.Material == "Base" && call.Instances == 1);

            // While dismantling is armed its button shows this capitalised text, and it is pressed
            // again before the depolluter is armed.
            _host.Button("DÉMONTER");
            _host.Button("Dépollueur");
            Tap(20f, -10f);
            Assert.Contains("Une base indestructible occupe déjà ce sol.", Report);
            // A placement refused on a base charges nothing.
            Assert.Equal(32.5f, Metal);
        }

        [Fact]
        public void ForecastSaysImpasseAndARestoredZoneStops()
        {
            Assert.Contains("Reste à bâtir : ", Report);
            Assert.DoesNotContain("Reste à bâtir : rien", Report);
            // At 0.1 metal per waste the forecast finds the wastes cannot pay for what remains to
            // build and names metal as the shortfall.
            Restart(("_metalPerWaste", 0.1f));
            Assert.Contains("IMPASSE — Metal : il manque", Report);

            // Robot en main : un bouton du panneau, même éteint, n'est pas un ordre au sol.
            Vector2 robot = Start.ScreenOf(Start.Field<Vector3[]>(_zone, "_robotPositions")[0]);
            // Clicking the robot puts it in hand, reported in the first label.
            _host.Click(robot.x, robot.y);
            _host.Button("Dépollueur");
            Assert.Contains("ROBOT EN MAIN — en attente", _host.Labels[0]);
            _host.Key("escape");

            // Each speed button shows the current speed and advances it: 1 to 2, 2 to 5, 5 back to
            // 1, leaving Time.timeScale at 1 for the rest of the test.
            _host.Button("vitesse ×1");
            Assert.Equal(2f, Time.timeScale);
            _host.Button("vitesse ×2");
            Assert.Equal(5f, Time.timeScale);
            _host.Button("vitesse ×5");
            Assert.Equal(1f, Time.timeScale);

            // Zone réduite : cinq déchets, des machines qui couvrent toute la carte.
            Start.Set(_zone, "_wasteCount", 5);
            // The waste count is set on the zone before the reset, so the reset rebuilds it with
            // five wastes.
            Restart(("_metalPerWaste", 0.8f), ("_startingMetal", 100f), ("_machineRadius", 100f),
                ("_cleanRate", 1f), ("_eauParPompe", 50f));
            Assert.Contains("Zone encore achevable.", Report);
            _host.Button("Dépollueur");
            Tap(0f, -5f);
            _host.Frames(30);
            _host.Button("Épurateur");
            Tap(-32f, 30f);
            _host.Button("Pompe");
            Tap(-2f, 30f);
            _host.Button("Irrigateur");
            Tap(5f, 0f);
            // Waits up to 3000 frames for the restored status; by then all five wastes are
            // collected.
            _host.Until(() => Report.StartsWith("ZONE RESTAURÉE en"), 3000);
            Assert.Equal(5, _zone.Collected);
            Assert.Contains("Reste à bâtir : rien", Report);

            string restored = Report;
            float hydro = Economy.Stock[ResourceKind.Hydrocarbure];
            _host.Frames(60);
            // Sixty more frames change neither the first report line nor the hydrocarbon stock, so
            // a restored zone stops both its status and its production.
            Assert.Equal(restored.Split('\n')[0], Report.Split('\n')[0]);
            Assert.Equal(hydro, Economy.Stock[ResourceKind.Hydrocarbure]);
        }
    }
}
