/*
 * Drives the Bac_Zone scene through keys, bench buttons, clicks and camera gestures to check robot
 * and waste presets, obstacle terrain, runs recorded to a CSV file, direct robot control, camera
 * limits and the benchmark entry point. Each test loads its own scene through Start.Scene, which
 * points persistent data at a new temporary folder, so each test writes its run records into a
 * folder of its own. Ground targets are found by scanning waste arrays or candidate grids read by
 * reflection. The first point that Clear accepts and that lies away from robots and other waste is
 * kept, then clicked at its projected screen position.
 */
using System.IO;
using System.Linq;
using LANDANIX.Sandbox;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace LANDANIX.Tests
{
    public class ZoneSceneTests
    {
        // Tap au sol loin des boutons du banc et du bord de l'ecran.
        private static bool Clear(Vector3 ground) =>
            Start.ScreenOf(ground) is var at && at.y > 260f && at.y < 590f && at.x > 100f && at.x < 1180f;

        [Fact]
        public void BenchPresetsSetTheRunAndRobotsCleanTheZone()
        {
            var host = Start.Scene("Bac_Zone");
            var zone = Object.FindObjectOfType<SandboxZone>();

            // Keys and bench buttons both set the run: digit3 gives 50 robots, c gives 2000
            // wastes, and the buttons set exact counts.
            host.Key("digit3");
            Assert.Equal(50, zone.RobotCount);
            host.Button("100 rob.");
            Assert.Equal(100, zone.RobotCount);
            host.Key("c");
            Assert.Equal(2000, zone.WasteTotal);
            host.Button("500 déch.");
            Assert.Equal(500, zone.WasteTotal);

            // Obstacles block cells and are drawn, yet leave all 500 wastes in place; Terrain nu
            // removes every blocked cell again.
            host.Key("o");
            Assert.Contains("terrain : ENCOMBRÉ", host.Labels[0]);
            Assert.True(zone.BlockedCells > 0);
            Assert.Contains(host.DrawCalls, call => call.Mesh == "Obstacle");
            Assert.Equal(500, zone.WasteRemaining);
            Assert.Contains("sur 500 dechets", zone.DistanceReport);
            host.Button("Terrain nu");
            Assert.Equal(0, zone.BlockedCells);

            host.Frames(90);
            Assert.True(zone.Collected > 0);
            // Reset puts every collected waste back: collected drops to 0 and 500 remain.
            host.Key("r");
            Assert.Equal(0, zone.Collected);
            Assert.Equal(500, zone.WasteRemaining);

            // digit5 runs 250 robots, as the finish label shows; the run must end within 3000
            // frames with all 500 wastes collected.
            host.Key("digit5");
            host.Until(() => zone.RunFinished, 3000);
            Assert.Contains("NETTOYÉ en", host.Labels[0]);
            Assert.Contains("— 250 rob. / 500 déch.", host.Labels[0]);
            Assert.Equal(500, zone.Collected);
        }

        [Fact]
        public void FinishedRunsAreRecordedReadBackAndTaintedOnesLeftOut()
        {
            var host = Start.Scene("Bac_Zone");
            var zone = Object.FindObjectOfType<SandboxZone>();
            // A finished, untainted run appends one CSV row under the header.
            host.Key("digit5");
            host.Key("w");
            host.Until(() => zone.RunFinished, 3000);
            string[] lines = File.ReadAllLines(zone.CsvPath);
            Assert.Equal("horodatage;robots;dechets;duree_s;debit_par_s;faussee;obstacles", lines[0]);
            // The timestamp is left unchecked; duration and throughput use two decimals with a
            // dot, throughput being 500 / duration (500 / 20 s gives 25.00), then not tainted and
            // no obstacles.
            Assert.EndsWith(";250;500;" + zone.RunDuration.ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ";" +
                (500 / zone.RunDuration).ToString("F2", System.Globalization.CultureInfo.InvariantCulture) + ";non;non", lines[1]);

            // Scene rechargee : le releve est relu.
            SceneManager.LoadScene("Bac_Zone");
            // The zone is looked up again after the load, and its run count of 1 comes from the
            // row read back from the file.
            host.Frames(1);
            zone = Object.FindObjectOfType<SandboxZone>();
            Assert.Equal(1, zone.RunCount);
            host.Key("digit5");
            host.Key("w");
            host.Until(() => zone.RunFinished, 3000);
            // The count of 2 records covers the run read back plus this one.
            Assert.Contains("sur 2 relevés", host.Labels[0]);

            // Effectif change en cours : faussé, hors des moyennes.
            host.Key("r");
            // Waiting for the first collection makes the robot change land mid-run, which taints
            // it.
            host.Until(() => zone.Collected > 0, 300);
            host.Key("digit4");
            host.Until(() => zone.RunFinished, 6000);
            // A tainted run is marked, the average line disappears, and its CSV row carries oui in
            // the tainted column.
            Assert.Contains("(faussé)", host.Labels[0]);
            Assert.DoesNotContain("Moyenne", host.Labels[0]);
            Assert.EndsWith(";oui;non", File.ReadAllLines(zone.CsvPath).Last());
            // Tainted runs still count: three records in all.
            Assert.Equal(3, zone.RunCount);
            // Désactivée puis réactivée : le relevé relu ne s'ajoute pas à la liste en mémoire.
            zone.gameObject.SetActive(false);
            zone.gameObject.SetActive(true);
            Assert.Equal(3, zone.RunCount);

            host.Button("Courbe");
            // The curve shows two entries for the two untainted 250-robot runs; no entry starting
            // with 100× appears.
            Assert.Contains("Durée selon l'effectif — 500 déchets, terrain nu", host.Labels);
            Assert.Contains("250×2", host.Labels);
            Assert.DoesNotContain(host.Labels, label => label.StartsWith("100×"));
        }

        [Fact]
        public void TappedRobotTakesOrdersAndTheCameraFollowsIt()
        {
            var host = Start.Scene("Bac_Zone");
            var zone = Object.FindObjectOfType<SandboxZone>();
            var robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            Vector2 at = Start.ScreenOf(robots[0]);
            host.Click(at.x, at.y);
            // Clicking a robot takes it in hand and taints the run.
            Assert.Contains("ROBOT 0 EN MAIN", host.Labels[0]);
            Assert.True(zone.RunTainted);
            // Sans matériaux « en main » ni « chargé », le robot en main garde celui de base.
            Start.Set(zone, "_robotControlledMaterial", null);
            Start.Set(zone, "_robotCarryingMaterial", null);
            host.Frames(1);
            // Robot instances summed over draw calls equal the robot count, so the robot in hand
            // is still drawn when both materials are null.
            Assert.Equal(zone.RobotCount, host.DrawCalls.Where(call => call.Mesh == "Robot").Sum(call => call.Instances));

            // Un dechet loin du depot et des robots.
            var waste = Start.Field<Vector3[]>(zone, "_wastePositions");
            var claimed = Start.Field<int[]>(zone, "_wasteClaimedBy");
            // The target is on screen, 14 to 30 units from the origin, unclaimed and over 5 units
            // from every robot; First throws if no waste qualifies.
            int target = Enumerable.Range(0, waste.Length).First(i =>
            {
                var flat = new Vector3(waste[i].x, 0f, waste[i].z);
                return Clear(flat) && flat.magnitude > 14f && flat.magnitude < 30f && claimed[i] < 0 && robots.All(r => Vector3.Distance(r, flat) > 5f);
            });
            at = Start.ScreenOf(new Vector3(waste[target].x, 0f, waste[target].z));
            host.Click(at.x, at.y);
            // Clicking a waste gives a pick-up order; the robot loads it within 300 frames and
            // then waits.
            Assert.Contains("va au déchet", host.Labels[0]);
            Assert.Contains("[ramasser un déchet]", host.Labels[0]);
            host.Until(() => host.Labels[0].Contains("· chargé"), 300);
            Assert.Contains("en attente", host.Labels[0]);

            // Chargé, un autre déchet touché n'est pas ramassé : le premier serait perdu.
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            var alive = Start.Field<bool[]>(zone, "_wasteAlive");
            // A second live waste within 12 units of the loaded robot; clicking it gives only a
            // move order, and the robot stays loaded.
            int other = Enumerable.Range(0, waste.Length).First(i =>
            {
                var flat = new Vector3(waste[i].x, 0f, waste[i].z);
                return alive[i] && Clear(flat) && flat.magnitude > 14f && Vector3.Distance(robots[0], flat) < 12f && robots.All(r => Vector3.Distance(r, flat) > 5f);
            });
            at = Start.ScreenOf(new Vector3(waste[other].x, 0f, waste[other].z));
            host.Click(at.x, at.y);
            Assert.Contains("[se déplacer]", host.Labels[0]);
            host.Until(() => host.Labels[0].Contains("en attente"), 300);
            Assert.Contains("· chargé", host.Labels[0]);

            int collected = zone.Collected;
            // Pres du depot, a l'ecart des autres robots.
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            // 72 candidates on two circles around the depot, radius 8 for k < 36 and 5 after, in
            // steps of 0.17 rad: 36 steps reach 6.12 rad, just short of a full turn.
            Vector3 near = Enumerable.Range(0, 72).Select(k => new Vector3(Mathf.Cos(k * 0.17f) * (k < 36 ? 8f : 5f), 0f, Mathf.Sin(k * 0.17f) * (k < 36 ? 8f : 5f)))
                .First(p => Clear(p) && robots.All(r => Vector3.Distance(r, p) > 5f));
            Vector2 depot = Start.ScreenOf(near);
            // Clicking near the depot with a load gives a return order; the load is dropped and
            // Collected rises.
            host.Click(depot.x, depot.y);
            Assert.Contains("[rapporter au centre]", host.Labels[0]);
            host.Until(() => !host.Labels[0].Contains("· chargé"), 300);
            Assert.True(zone.Collected > collected);

            // Sol libre : le robot y va, la camera le suit.
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            // A grid of 400 points 3 units apart, x from -30 to 27 and z from -10 to 47. Kept
            // points are over 12 from the origin, over 5 from robots and over 4.5 from live waste,
            // so the click reads as bare ground.
            Vector3 point = Enumerable.Range(0, 400).Select(k => new Vector3(k % 20 * 3f - 30f, 0f, k / 20 * 3f - 10f))
                .First(p => Clear(p) && p.magnitude > 12f && robots.All(r => Vector3.Distance(r, p) > 5f) &&
                            Enumerable.Range(0, waste.Length).All(i => !alive[i] || Vector3.Distance(new Vector3(waste[i].x, 0f, waste[i].z), p) > 4.5f));
            at = Start.ScreenOf(point);
            host.Click(at.x, at.y);
            Assert.Contains("[se déplacer]", host.Labels[0]);
            host.Frames(200);
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            // After 200 frames the robot stands within 1 unit of the point.
            Assert.True(Vector3.Distance(robots[0], point) < 1f);
            var camera = Object.FindObjectOfType<Camera>().transform;
            // The camera sits 70 units from its pivot along its forward axis, so a pivot on the
            // point shows it followed the robot.
            Vector3 pivot = camera.position + camera.forward * 70f;
            Assert.True(Vector3.Distance(pivot, point) < 1f);

            host.Key("escape");
            Assert.Contains("Toucher un robot pour le prendre en main", host.Labels[0]);
            host.Frames(2);
            // Two frames after release, no robot is left waiting.
            Assert.Contains("attente 0", zone.Diagnostics);

            at = Start.ScreenOf(Start.Field<Vector3[]>(zone, "_robotPositions")[0]);
            host.Click(at.x, at.y);
            Assert.Contains("EN MAIN", host.Labels[0]);
            // Un bouton du banc n'est pas un ordre au sol.
            host.Button("Courbe");
            Assert.Contains("EN MAIN — en attente   [en attente d'ordre]", host.Labels[0]);
            host.Button("Relâcher");
            Assert.Contains("Toucher un robot pour le prendre en main", host.Labels[0]);

            // Terrain encombré : en main derrière le mur (z 18 à 21, x -48 à 27), le robot
            // rejoint un déchet du côté du dépôt en contournant le mur, pas à travers.
            host.Button("Masquer");
            // o turns obstacles on; robots, waste and alive flags are read again afterwards, so
            // the filters use the current values.
            host.Key("o");
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            at = Start.ScreenOf(robots.First(r => Clear(r)));
            host.Click(at.x, at.y);
            // Index of the robot in hand, used to track its position frame by frame below.
            int held = Start.Field<int>(zone, "_controlled");
            waste = Start.Field<Vector3[]>(zone, "_wastePositions");
            alive = Start.Field<bool[]>(zone, "_wasteAlive");
            // 100 points with x from -5 to 4 and z from 24 to 33, past the wall's far edge at 21
            // and away from live waste.
            point = Enumerable.Range(0, 100).Select(k => new Vector3(k % 10 - 5f, 0f, 24f + k / 10)).First(p => Clear(p) &&
                Enumerable.Range(0, waste.Length).All(i => !alive[i] || Vector3.Distance(new Vector3(waste[i].x, 0f, waste[i].z), p) > 4.5f));
            at = Start.ScreenOf(point);
            host.Click(at.x, at.y);
            // The robot walks there empty within 600 frames.
            host.Until(() => host.Labels[0].Contains("en attente"), 600);
            Assert.DoesNotContain("chargé", host.Labels[0]);
            robots = Start.Field<Vector3[]>(zone, "_robotPositions");
            claimed = Start.Field<int[]>(zone, "_wasteClaimedBy");
            // A live unclaimed waste on the depot side of the wall: |x| < 15 and z between 2 and
            // 15, on screen and clear of robots.
            int south = Enumerable.Range(0, waste.Length).First(i => alive[i] && claimed[i] < 0 && Mathf.Abs(waste[i].x) < 15f && waste[i].z > 2f && waste[i].z < 15f &&
                Clear(waste[i]) && robots.All(r => Vector3.Distance(r, new Vector3(waste[i].x, 0f, waste[i].z)) > 5f));
            at = Start.ScreenOf(new Vector3(waste[south].x, 0f, waste[south].z));
            host.Click(at.x, at.y);
            Assert.Contains("[ramasser un déchet]", host.Labels[0]);
            for (int i = 0; i < 600 && !host.Labels[0].Contains("· chargé"); i++)
            {
                host.Frames(1);
                Vector3 robot = Start.Field<Vector3[]>(zone, "_robotPositions")[held];
                // Checked every frame until loaded: a position with |x| < 20 and z between 19 and
                // 20 lies inside the wall, so the path must go round it.
                Assert.False(Mathf.Abs(robot.x) < 20f && robot.z > 19f && robot.z < 20f, "robot à travers le mur");
            }
            Assert.Contains("· chargé", host.Labels[0]);
        }

        [Fact]
        public void ZoneCameraTurnsPansAndZoomsWithinItsLimits()
        {
            var host = Start.Scene("Bac_Zone");
            Vector3 before = host.CameraPosition;
            host.Drag(640f, 400f, 800f, 400f);
            Assert.True(Vector3.Distance(before, host.CameraPosition) > 10f);
            // Dragging orbits the camera around the origin pivot and keeps its distance at 70.
            Assert.Equal(70f, host.CameraPosition.magnitude, 1);

            // Panoramique tenu : le pivot bute sur _panLimit = 90 sur chaque axe.
            host.Hold("d", 400);
            // Holding d for 400 frames pans until the pivot is clamped at (90, 0, -90), with the
            // camera still 70 units away.
            var pivot = new Vector3(90f, 0f, -90f);
            Assert.Equal(70f, Vector3.Distance(host.CameraPosition, pivot), 1);

            for (int i = 0; i < 15; i++) host.Scroll(1f);
            host.Frames(90);
            // After 15 upward scrolls and 90 frames the distance is 12, the nearest zoom.
            Assert.Equal(12f, Vector3.Distance(host.CameraPosition, pivot), 1);
            host.Pinch(300f, 100f);
            host.Frames(90);
            // The pinch leaves the distance at 36.
            Assert.Equal(36f, Vector3.Distance(host.CameraPosition, pivot), 1);
            for (int i = 0; i < 30; i++) host.Scroll(-1f);
            host.Frames(90);
            // Thirty downward scrolls reach 160, the farthest zoom.
            Assert.Equal(160f, Vector3.Distance(host.CameraPosition, pivot), 1);
        }

        [Fact]
        public void StartBenchmarkRunsToTheEndAndTheZoneDescribesItself()
        {
            var host = Start.Scene("Bac_Zone");
            var zone = Object.FindObjectOfType<SandboxZone>();
            // A single call sets robots, wastes and obstacles and starts the run at once.
            zone.StartBenchmark(50, 200, true);
            Assert.True(zone.ObstaclesEnabled && zone.BlockedCells > 0 && zone.RunActive);
            Assert.Equal(50, zone.RobotCount);
            Assert.Equal(200, zone.WasteRemaining);
            var detour = System.Text.RegularExpressions.Regex.Match(zone.DistanceReport, @"detour x(\d+\.\d+) sur 200 dechets");
            // The detour factor in the distance report must exceed 1, since obstacles lengthen the
            // paths to the 200 wastes.
            Assert.True(detour.Success && float.Parse(detour.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 1f);

            host.Frames(1);
            // On the first frame no robot is loaded or searching, and all 50 head for a waste.
            Assert.StartsWith("charges 0 | cherche 0 | vers dechet 50 |", zone.Diagnostics);
            host.Until(() => zone.RunFinished, 6000);
            Assert.True(zone.RunDuration > 0f);
            // Once the run is finished, the distance report has no waste left to describe.
            Assert.Equal("aucun dechet", zone.DistanceReport);
        }
    }
}
