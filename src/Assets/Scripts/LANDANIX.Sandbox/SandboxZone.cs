/*
 * Runs a grid-based cleanup benchmark in which robots claim a waste item, walk to it, pick it up
 * and carry it back to a depot, detouring around rocks and walls. Building the terrain blocks grid
 * cells and derives a distance field from the depot cell. Waste placement and robot path planning
 * both read that field, so it must exist before either runs. Each frame reads keys and taps,
 * advances every robot's state machine, checks whether the timed run has ended, then draws
 * everything with instanced calls. Finished runs are appended to a CSV in persistent data and
 * reloaded on enable to feed averages and a bar chart. A player can also take manual control of
 * one robot, which marks the running measurement as skewed.
 */
using System.Collections.Generic;
using LANDANIX.Core.Navigation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Terrain d'évaluation. Des robots ramassent des déchets et les rapportent
    /// au dépôt en contournant rochers et murs sur un quadrillage.
    ///
    /// Les obstacles sont convertis en cellules bloquées à l'initialisation.
    /// Un champ de distance calculé depuis le dépôt fournit ensuite les
    /// itinéraires à travers les cellules libres.
    /// </summary>
    public sealed class SandboxZone : MonoBehaviour
    {
        #region Terrain
        /// <summary>
        /// Side of the square play area centred on the origin; half of it bounds waste spawning,
        /// rock placement and wall extents, and 1.5 times it sizes the render bounds.
        /// </summary>
        [Header("Terrain")]
        [SerializeField] private float _zoneSize = 120f;
        /// <summary>
        /// Optional; when unassigned the depot is taken to be the world origin.
        /// </summary>
        [SerializeField] private Transform _depot;
        /// <summary>
        /// A delivery completes within 60 % of this radius of the depot, and a tap within this
        /// radius plus the pick tolerance sends the held robot home. Rocks also keep this radius
        /// plus six metres, plus their own radius, clear around the origin.
        /// </summary>
        [SerializeField] private float _depotRadius = 6f;

        // Un mètre par cellule : à 120 m la grille compte 14 400 cellules.
        [SerializeField] private float _cellSize = 1f;
        /// <summary>
        /// Number of rock draws; draws that land too near the origin are skipped, so fewer rocks
        /// can appear.
        /// </summary>
        [SerializeField] private int _rockCount = 22;
        #endregion

        #region Tuning
        /// <summary>
        /// Initial waste count; SpawnWaste overwrites it with whatever count it is given, so it
        /// also holds the current configuration.
        /// </summary>
        [Header("Déchets")] [SerializeField] private int _wasteCount = 1000;
        /// <summary>
        /// Uniform scale of each waste instance; waste rests at half this value above the ground.
        /// </summary>
        [SerializeField] private float _wasteScale = 0.9f;

        /// <summary>
        /// Initial team size; SpawnRobots overwrites it, and it is the live length of every
        /// per-robot array.
        /// </summary>
        [Header("Robots")] [SerializeField] private int _robotCount = 10;
        [SerializeField] private float _robotScale = 1.4f;
        /// <summary>
        /// Metres per second; FollowPath turns it into a per-frame distance budget.
        /// </summary>
        [SerializeField] private float _robotSpeed = 6f;
        /// <summary>
        /// A robot heading to waste stops this far from the item and starts its pickup timer there.
        /// </summary>
        [SerializeField] private float _pickupRadius = 1.2f;
        /// <summary>
        /// Seconds a robot must stay within pickup range before the item becomes its load.
        /// </summary>
        [SerializeField] private float _pickupDuration = 0.35f;

        [Header("Banc de mesure")]
        [Tooltip("Affiche les préréglages d'effectif, de déchets et la courbe. À couper dans les scènes de jeu, où c'est l'économie qui décide de l'effectif.")]
        [SerializeField] private bool _showBenchUi = true;
        #endregion

        #region Contrôle direct
        /// <summary>
        /// Pick tolerance is a world-space radius in metres within which a tap selects a robot or a
        /// waste item; it also widens the depot drop zone.
        /// </summary>
        [Header("Contrôle direct")]
        [SerializeField] private float _pickTolerance = 4f;
        /// <summary>
        /// Camera-rig drag distance beyond which a release counts as a drag, not an order.
        /// </summary>
        [SerializeField] private float _tapThresholdPixels = 14f;
        /// <summary>
        /// Seconds before a robot heading to waste gives up; trips to the depot or to an ordered
        /// point get twice this.
        /// </summary>
        [SerializeField] private float _stuckTimeout = 30f;
        #endregion

        public int RobotCount => _robotCount;
        public int WasteTotal => _wasteCount;
        public int WasteRemaining => _wasteRemaining;
        public int Collected => _collected;
        public int StuckRecoveries => _stuckRecoveries;
        public float ElapsedSeconds => _elapsed;
        /// <summary>
        /// Exponentially smoothed frame time, converted to milliseconds.
        /// </summary>
        public float FrameTimeMilliseconds => _frameTimeAverage * 1000f;

        public bool RunActive => _runActive;
        public bool RunFinished => _runFinished;
        public float RunDuration => _runDuration;
        /// <summary>
        /// Set when the team size changes after a delivery, or when a robot is taken over, during
        /// an active run; such runs are left out of averages and the chart.
        /// </summary>
        public bool RunTainted => _runTainted;

        /// <summary>Mesures relevées, y compris celles relues dans le CSV.</summary>
        public int RunCount => _history.Count;
        /// <summary>
        /// Empty until the CSV has been found on enable or written for the first time.
        /// </summary>
        public string CsvPath => _csvPath;
        public bool ObstaclesEnabled => _obstaclesEnabled;

        /// <summary>Cellules fermées par les obstacles.</summary>
        public int BlockedCells => _grid?.BlockedCount ?? 0;

        #region Rapport
        /// <summary>
        /// Ce que la distance par cellule apporte au ramassage : pour chaque
        /// déchet, la distance en suivant les cellules libres et la distance à
        /// vol d'oiseau. Le rapport de leurs moyennes est le coefficient de
        /// détour réellement payé.
        /// </summary>
        public string DistanceReport
        {
            get
            {
                // The report needs both the per-waste distances and the field, so it only means
                // something after terrain and waste exist.
                if (_wastePathDistance == null || _field == null)
                {
                    return "aucun champ de distance";
                }

                Vector3 depot = DepotPosition();
                double pathSum = 0.0;
                double crowSum = 0.0;
                int counted = 0;

                for (int i = 0; i < _wastePositions.Length; i++)
                {
                    // Only waste still on the ground and reachable through free cells enters
                    // either sum, so both means cover the same set of items.
                    if (!_wasteAlive[i] || float.IsPositiveInfinity(_wastePathDistance[i]))
                    {
                        continue;
                    }

                    pathSum += _wastePathDistance[i];
                    Vector3 w = new Vector3(_wastePositions[i].x, 0f, _wastePositions[i].z);
                    // Straight-line distance on the ground plane, with height ignored on both
                    // sides.
                    crowSum += (w - new Vector3(depot.x, 0f, depot.z)).magnitude;
                    counted++;
                }

                if (counted == 0)
                {
                    return "aucun dechet";
                }

                // Example: a mean path of 60.0 m and a mean straight line of 50.0 m give a detour
                // factor of x1.200.
                double meanPath = pathSum / counted;
                double meanCrow = crowSum / counted;
                return $"chemin {meanPath:F1} m | vol d'oiseau {meanCrow:F1} m | " +
                       $"detour x{meanPath / meanCrow:F3} sur {counted} dechets";
            }
        }
        #endregion

        #region Hooks d'effectif et d'état affiché
        /// <summary>Levé à chaque déchet rapporté au dépôt.</summary>
        public event System.Action WasteDelivered;

        /// <summary>
        /// Ajuste l'effectif sans relancer le banc, pour que l'économie change
        /// la taille de l'équipe pendant une partie en cours.
        /// </summary>
        public void SetRobotCount(int count)
        {
            // Delegates entirely to SpawnRobots, which keeps surviving robots and drops the load
            // of any removed carrier where it stands.
            SpawnRobots(count);
        }

        /// <summary>
        /// Reconstruit le terrain si la présence d'obstacles change, puis règle
        /// l'effectif et relance un nettoyage avec le nombre de déchets voulu.
        /// </summary>
        public void StartBenchmark(int robots, int waste, bool obstacles)
        {
            // Terrain is rebuilt only when the obstacle flag actually changes, because a rebuild
            // replaces the grid and distance field that waste placement reads.
            if (obstacles != _obstaclesEnabled)
            {
                _obstaclesEnabled = obstacles;
                BuildTerrain();
            }

            // Robots are set before waste so that SpawnWaste, which also starts the run, records
            // the new team size and resets every robot to seeking.
            SpawnRobots(robots);
            SpawnWaste(waste);
        }

        /// <summary>Décompte des robots par état pour la lecture des goulets.</summary>
        public string Diagnostics
        {
            get
            {
                int carrying = 0, seeking = 0, toWaste = 0, toDepot = 0, toPoint = 0, idle = 0;
                // The carrying tally is independent of state and overlaps the other counts; the
                // five state tallies together add up to the robot count.
                for (int i = 0; i < _robotCount; i++)
                {
                    if (_robotCarrying[i])
                    {
                        carrying++;
                    }

                    switch (_robotState[i])
                    {
                        case StateSeek:   seeking++;  break;
                        case StateToWaste: toWaste++; break;
                        case StateToDepot: toDepot++; break;
                        case StateToPoint: toPoint++; break;
                        // Idle, and any value outside the four named states.
                        default:           idle++;    break;
                    }
                }

                return $"charges {carrying} | cherche {seeking} | vers dechet {toWaste} | " +
                       $"vers depot {toDepot} | deplacement {toPoint} | attente {idle}";
            }
        }
        #endregion

        #region Cycle de vie
        private void OnEnable()
        {
            // Graine fixe : deux exécutions aux mêmes effectifs donnent les
            // mêmes obstacles et les mêmes déchets, donc des mesures comparables.
            _random = new System.Random(20260824);

            // Terrain is built before waste and robots because waste placement and path planning
            // both read the grid and distance field it creates.
            LoadHistory();
            BuildTerrain();
            // On the first enable the robot arrays are still null, so SpawnWaste skips its robot
            // reset and StartRun records the serialized robot count, which SpawnRobots then
            // confirms.
            SpawnWaste(_wasteCount);
            SpawnRobots(_robotCount);
        }

        /// <summary>
        /// When set, taps and clicks give no orders; keyboard shortcuts still work.
        /// </summary>
        public bool SuppressPointerOrders { get; set; }

        private void Update()
        {
            // Moving average over unscaled time that weights each new frame at 5 %, so the readout
            // stays steady and ignores the time scale.
            _frameTimeAverage = Mathf.Lerp(_frameTimeAverage, Time.unscaledDeltaTime, 0.05f);
            // Scaled time accumulates here and is reset by SpawnWaste; the run duration is read
            // straight from it.
            _elapsed += Time.deltaTime;

            // Inputs are read before the simulation so an order given this frame is acted on in
            // the same step; rendering comes last to show the updated positions.
            ReadHotkeys();
            ReadPointerOrders();

            SimulateRobots(Time.deltaTime);
            UpdateRun();
            FollowControlledRobot();
            Render();
        }
        #endregion

        #region Terrain et obstacles
        private void BuildTerrain()
        {
            // A fresh grid replaces the old one, so every blocked cell from a previous layout is
            // dropped along with the obstacle visuals.
            _grid = ObstacleGrid.Centred(_zoneSize, _cellSize);
            _obstacleMatrices.Clear();

            if (_obstaclesEnabled)
            {
                GenerateObstacles();
            }

            // The distance field is computed from the depot's cell after obstacles are blocked, so
            // its distances run through free cells around them.
            Vector3 depot = DepotPosition();
            Cell depotCell = _grid.WorldToCell(depot.x, depot.z);
            _field = DistanceField.From(_grid, depotCell);
        }

        /// <summary>
        /// Obstacles à graine fixe. Rochers ronds et deux murs percés chacun
        /// d'une brèche : ce sont eux qui forcent les robots à emprunter un
        /// chemin plutôt qu'à traverser en ligne droite.
        /// </summary>
        private void GenerateObstacles()
        {
            // A local generator with its own seed keeps the obstacle layout identical across
            // rebuilds and independent of the shared generator used for waste and robots.
            System.Random random = new System.Random(1789);
            const float FieldMargin = 8f;

            float half = _zoneSize * 0.5f;
            float depotKeepout = _depotRadius + 6f;

            for (int i = 0; i < _rockCount; i++)
            {
                // Centres fall inside the zone less an eight-metre margin; with a 120 m zone, x
                // and z range from -52 to 52.
                double x = (random.NextDouble() * 2.0 - 1.0) * (half - FieldMargin);
                double z = (random.NextDouble() * 2.0 - 1.0) * (half - FieldMargin);
                // Radius between 2 and 6 m.
                double radius = 2.0 + random.NextDouble() * 4.0;

                // Rejects a rock whose disc would come within the keep-out distance of the origin.
                if (x * x + z * z < (depotKeepout + radius) * (depotKeepout + radius))
                {
                    continue;
                }

                _grid.BlockDisc(x, z, radius);

                // Visual size is derived from the blocked radius; the mesh is lifted to 35 % of
                // that size and given a random yaw.
                float visual = (float)radius * 1.7f;
                _obstacleMatrices.Add(Matrix4x4.TRS(
                    new Vector3((float)x, visual * 0.35f, (float)z),
                    Quaternion.Euler(0f, (float)(random.NextDouble() * 90.0), 0f),
                    new Vector3(visual, visual * 0.7f, visual)));
            }

            // Deux murs le long de X, chacun avec sa brèche.
            AddWall(-half + 12f, 18f, half * 0.45f, 20f, -half + 26f, true);
            // With a 120 m zone the first wall spans x -48 to 27 at z 18 to 20 with its gap at x
            // -34, and the second spans x -27 to 48 at z -22 to -20 with its gap at x 18.
            AddWall(-half * 0.45f, -22f, half - 12f, -20f, half * 0.3f, true);
        }

        /// <param name="doorAt">Coordonnée de la brèche le long de l'axe du mur.</param>
        /// <param name="horizontal">Vrai si le mur court le long de X.</param>
        private void AddWall(float minX, float minZ, float maxX, float maxZ, float doorAt, bool horizontal)
        {
            // The whole rectangle is blocked first and the gap cleared afterwards; the reverse
            // order would leave the wall closed.
            _grid.BlockRectangle(minX, minZ, maxX, maxZ);

            if (horizontal)
            {
                // The gap is five metres wide, centred on doorAt, across the full wall thickness:
                // doorAt -34 opens x -36.5 to -31.5.
                _grid.ClearRectangle(doorAt - 2.5f, minZ, doorAt + 2.5f, maxZ);
            }
            else
            {
                _grid.ClearRectangle(minX, doorAt - 2.5f, maxX, doorAt + 2.5f);
            }

            // Le visuel reprend la brèche : on émet les deux tronçons restants.
            if (horizontal)
            {
                AddWallVisual(minX, minZ, doorAt - 2.5f, maxZ);
                AddWallVisual(doorAt + 2.5f, minZ, maxX, maxZ);
            }
        }

        private void AddWallVisual(float minX, float minZ, float maxX, float maxZ)
        {
            // Skips empty or inverted pieces, which occur when the gap reaches a wall end.
            if (maxX <= minX || maxZ <= minZ)
            {
                return;
            }

            // Wall boxes are 3.2 m tall and centred at half that height.
            Vector3 center = new Vector3((minX + maxX) * 0.5f, 1.6f, (minZ + maxZ) * 0.5f);
            Vector3 size = new Vector3(maxX - minX, 3.2f, maxZ - minZ);
            _obstacleMatrices.Add(Matrix4x4.TRS(center, Quaternion.identity, size));
        }
        #endregion

        #region Spawn
        private void SpawnWaste(int count)
        {
            // Negative counts clamp to zero. All four per-waste arrays are reallocated at this
            // size, so any waste index a robot still holds refers to the old layout, which is why
            // robot targets are reset below.
            _wasteCount = Mathf.Max(0, count);
            _wastePositions = new Vector3[_wasteCount];
            _wasteAlive = new bool[_wasteCount];
            _wasteClaimedBy = new int[_wasteCount];
            _wastePathDistance = new float[_wasteCount];

            float half = _zoneSize * 0.5f;

            for (int i = 0; i < _wasteCount; i++)
            {
                Vector3 pos = Vector3.zero;
                float pathDistance = float.PositiveInfinity;

                // Rejet des cellules fermées : un déchet dans un rocher est
                // inatteignable et finirait seul tout en bas de la file.
                for (int attempt = 0; attempt < 64; attempt++)
                {
                    // Uniform over the whole zone with no margin, at half the waste scale above
                    // the ground.
                    pos = new Vector3(
                        (float)(_random.NextDouble() * 2.0 - 1.0) * half,
                        _wasteScale * 0.5f,
                        (float)(_random.NextDouble() * 2.0 - 1.0) * half);

                    Cell c = _grid.WorldToCell(pos.x, pos.z);
                    pathDistance = _field.DistanceAt(c);
                    // A finite distance means the cell is free and connected to the depot; after
                    // 64 failed draws the last position is kept anyway.
                    if (!float.IsPositiveInfinity(pathDistance))
                    {
                        break;
                    }
                }

                _wastePositions[i] = pos;
                _wastePathDistance[i] = pathDistance;
                // Waste that never found a reachable cell is created dead, so it is not drawn,
                // counted or claimable.
                _wasteAlive[i] = !float.IsPositiveInfinity(pathDistance);
                _wasteClaimedBy[i] = -1;
            }

            // Counted afterwards rather than taken from the requested count, so unreachable items
            // do not keep the run open.
            _wasteRemaining = 0;
            for (int i = 0; i < _wasteCount; i++)
            {
                if (_wasteAlive[i])
                {
                    _wasteRemaining++;
                }
            }

            // Counters and clock restart so the new run's duration and rates start from zero.
            _collected = 0;
            _stuckRecoveries = 0;
            _elapsed = 0f;

            // The run starts only if at least one reachable item exists.
            StartRun();

            // Null only on the first enable, when robots are created after waste.
            if (_robotState == null)
            {
                return;
            }

            // Every robot drops its load, target and path; manual robots wait for orders and the
            // rest go back to seeking.
            for (int i = 0; i < _robotState.Length; i++)
            {
                _robotTarget[i] = -1;
                _robotCarrying[i] = false;
                _robotPickupTimer[i] = 0f;
                _robotStateTimer[i] = 0f;
                _robotPath[i].Clear();
                _robotState[i] = _robotManual[i] ? StateIdle : StateSeek;
            }
        }

        private void SpawnRobots(int count)
        {
            // Array length before resizing: indices from here up to the new count are new robots,
            // and indices from the new count up to here are removed ones.
            int previous = _robotPositions?.Length ?? 0;
            _robotCount = Mathf.Max(0, count);

            // Before any delivery the new size is adopted without flagging the run; in both cases
            // the run records the new count.
            if (_runActive)
            {
                // Changer l'effectif en cours de nettoyage fausse la mesure ;
                // on le trace au lieu de publier un chiffre faux.
                if (_collected > 0)
                {
                    _runTainted = true;
                }
                _runRobots = _robotCount;
            }

            // Un robot supprimé en charge pose son déchet là où il est, plutôt que de l'emporter.
            for (int i = _robotCount; i < previous; i++)
            {
                // A removed carrier's load is revived in the first dead slot of the waste arrays,
                // at the robot's ground position and with its distance-field value; robots not
                // carrying, or a search that finds no dead slot, are skipped.
                int slot = _robotCarrying[i] ? System.Array.IndexOf(_wasteAlive, false) : -1;
                if (slot < 0)
                {
                    continue;
                }

                _wastePositions[slot] = new Vector3(_robotPositions[i].x, _wasteScale * 0.5f, _robotPositions[i].z);
                _wastePathDistance[slot] = _field.DistanceAt(_grid.WorldToCell(_robotPositions[i].x, _robotPositions[i].z));
                _wasteAlive[slot] = true;
                // The revived item counts again, so the run cannot finish until it is delivered.
                _wasteRemaining++;
            }

            // All per-robot arrays share one length. Array.Resize keeps existing entries and
            // creates the array when it was null.
            System.Array.Resize(ref _robotPositions, _robotCount);
            System.Array.Resize(ref _robotFacing, _robotCount);
            System.Array.Resize(ref _robotOrderPoint, _robotCount);
            System.Array.Resize(ref _robotPath, _robotCount);
            System.Array.Resize(ref _robotPathIndex, _robotCount);
            System.Array.Resize(ref _robotTarget, _robotCount);
            System.Array.Resize(ref _robotState, _robotCount);
            System.Array.Resize(ref _robotManual, _robotCount);
            System.Array.Resize(ref _robotCarrying, _robotCount);
            System.Array.Resize(ref _robotPickupTimer, _robotCount);
            System.Array.Resize(ref _robotStateTimer, _robotCount);

            // Supprimer des robots libère aussi leurs déchets réservés.
            if (_wasteClaimedBy != null)
            {
                // Claims held by removed robots are cleared so their items can be claimed again.
                for (int i = 0; i < _wasteClaimedBy.Length; i++)
                {
                    if (_wasteClaimedBy[i] >= _robotCount)
                    {
                        _wasteClaimedBy[i] = -1;
                    }
                }
            }

            // Le robot en main peut avoir disparu pour de bon : on relâche plutôt
            // que de suivre un index hors du tableau.
            if (_controlled >= _robotCount)
            {
                ReleaseControl();
            }

            Vector3 depot = DepotPosition();

            // Only newly added robots are initialised, at a random angle in a ring 3 to 8 m from
            // the depot.
            for (int i = previous; i < _robotCount; i++)
            {
                float angle = (float)(_random.NextDouble() * System.Math.PI * 2.0);
                float dist = 3f + (float)_random.NextDouble() * 5f;
                _robotPositions[i] = depot + new Vector3(Mathf.Cos(angle) * dist, 0f, Mathf.Sin(angle) * dist);
                _robotFacing[i] = Vector3.forward;
                _robotPath[i] = new List<Vector3>(16);
                _robotPathIndex[i] = 0;
                _robotTarget[i] = -1;
                _robotState[i] = StateSeek;
                _robotManual[i] = false;
                _robotCarrying[i] = false;
                _robotPickupTimer[i] = 0f;
                _robotStateTimer[i] = 0f;
            }
        }
        #endregion

        #region Simulation
        private void SimulateRobots(float deltaTime)
        {
            for (int i = 0; i < _robotCount; i++)
            {
                // The state timer counts time since the last EnterState and drives every stuck
                // timeout.
                _robotStateTimer[i] += deltaTime;

                switch (_robotState[i])
                {
                    // Seek plans in the same frame it finds work; with nothing to claim, the robot
                    // stays in Seek and retries next frame.
                    case StateSeek:
                        if (_robotManual[i])
                        {
                            EnterState(i, StateIdle);
                        }
                        else if (_robotCarrying[i])
                        {
                            // Un robot chargé rapporte d'abord son déchet.
                            PlanToDepot(i);
                        }
                        else
                        {
                            _robotTarget[i] = ClaimNearestWaste(i, _robotPositions[i]);
                            if (_robotTarget[i] >= 0)
                            {
                                PlanToWaste(i, _robotTarget[i]);
                            }
                        }
                        break;

                    case StateToWaste:
                        int target = _robotTarget[i];
                        // A negative target means the robot holds no claim; a dead target means
                        // the item has already been picked up.
                        if (target < 0 || !_wasteAlive[target])
                        {
                            // Déchet pris par un autre robot : on repart chercher.
                            ReleaseClaim(i);
                            EnterState(i, _robotManual[i] ? StateIdle : StateSeek);
                            break;
                        }

                        // After the timeout the claim is freed for others and the abandon counter
                        // shown on screen goes up.
                        if (_robotStateTimer[i] > _stuckTimeout)
                        {
                            ReleaseClaim(i);
                            _stuckRecoveries++;
                            EnterState(i, _robotManual[i] ? StateIdle : StateSeek);
                            break;
                        }

                        // FollowPath returns true only once the robot is within pickup radius of
                        // the final point, so the pickup timer runs only while it stands there.
                        if (FollowPath(i, deltaTime, _pickupRadius))
                        {
                            _robotPickupTimer[i] += deltaTime;
                            if (_robotPickupTimer[i] >= _pickupDuration)
                            {
                                // Pickup removes the item from the ground count at once; the
                                // delivery is counted separately on arrival at the depot.
                                _wasteAlive[target] = false;
                                _wasteClaimedBy[target] = -1;
                                _robotTarget[i] = -1;
                                _wasteRemaining--;

                                _robotCarrying[i] = true;
                                _robotPickupTimer[i] = 0f;
                                if (_robotManual[i])
                                {
                                    // Le joueur décide de la suite : on met au pied et on attend.
                                    EnterState(i, StateIdle);
                                }
                                else
                                {
                                    PlanToDepot(i);
                                }
                            }
                        }
                        break;

                    case StateToDepot:
                        // Depot trips get double the timeout and, instead of giving up, replan
                        // from the current position.
                        if (_robotStateTimer[i] > _stuckTimeout * 2f)
                        {
                            _stuckRecoveries++;
                            PlanToDepot(i);
                            break;
                        }

                        // Arrival uses 60 % of the depot radius, 3.6 m with the default 6 m.
                        if (FollowPath(i, deltaTime, _depotRadius * 0.6f))
                        {
                            // Livrer sans rien à tenir ne compte pour rien.
                            if (_robotCarrying[i])
                            {
                                _collected++;
                                _robotCarrying[i] = false;
                                // Raised once per delivered item, after the count is updated.
                                WasteDelivered?.Invoke();
                            }
                            EnterState(i, _robotManual[i] ? StateIdle : StateSeek);
                        }
                        break;

                    // Ordered moves stop 0.6 m short of the tapped point.
                    case StateToPoint:
                        // Arrivé, ou bloqué trop longtemps : le robot attend l'ordre suivant.
                        if (FollowPath(i, deltaTime, 0.6f) || _robotStateTimer[i] > _stuckTimeout * 2f)
                        {
                            EnterState(i, StateIdle);
                        }
                        break;

                    case StateIdle:
                        // Idle is held only by manual robots; any other idle robot returns to
                        // seeking.
                        if (!_robotManual[i])
                        {
                            EnterState(i, StateSeek);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Every state change goes through here so the stuck timers always measure time in the
        /// current state.
        /// </summary>
        private void EnterState(int robot, int state)
        {
            _robotState[robot] = state;
            _robotStateTimer[robot] = 0f;
        }

        private void PlanToWaste(int robot, int waste)
        {
            // Searched from the waste's cell toward the depot and reversed in BuildPath, with the
            // robot's own leg to the depot put in front.
            Cell from = _grid.WorldToCell(_wastePositions[waste].x, _wastePositions[waste].z);
            BuildPath(robot, from, _wastePositions[waste], reverse: true);
            EnterState(robot, StateToWaste);
        }

        private void PlanToDepot(int robot)
        {
            // From the robot's current cell the route already runs toward the depot, so no
            // reversal is needed.
            Cell from = _grid.WorldToCell(_robotPositions[robot].x, _robotPositions[robot].z);
            Vector3 depot = DepotPosition();
            BuildPath(robot, from, depot, reverse: false);
            EnterState(robot, StateToDepot);
        }

        private void PlanToPoint(int robot, Vector3 point)
        {
            // Same scheme as for waste: a route from the point to the depot, reversed, then joined
            // to the robot's leg.
            Cell from = _grid.WorldToCell(point.x, point.z);
            BuildPath(robot, from, point, reverse: true);
            // Stored on the robot; the planned path carries the point as its final waypoint.
            _robotOrderPoint[robot] = point;
            EnterState(robot, StateToPoint);
        }

        private void BuildPath(int robot, Cell from, Vector3 destination, bool reverse)
        {
            // Reuses the robot's own list. Only this robot's path and index are written; the two
            // cell lists are shared scratch buffers valid for this call alone.
            List<Vector3> path = _robotPath[robot];
            path.Clear();
            _robotPathIndex[robot] = 0;

            // Pas de champ de distance, ou destination dans un rocher : on fonce
            // droit dessus plutôt que de rester planté.
            if (_field == null || !_field.TryBuildPath(from, _scratchCells))
            {
                path.Add(destination);
                return;
            }

            // Smoothed before any reversal or joining.
            PathSmoother.Smooth(_grid, _scratchCells);

            // Le champ part du centre : le chemin en sort donc dans ce sens.
            if (reverse)
            {
                _scratchCells.Reverse();

                // Le chemin part du robot : son tronçon vers le centre, puis le lissage
                // coupe vers la destination dès qu'elle se voit.
                Cell start = _grid.WorldToCell(_robotPositions[robot].x, _robotPositions[robot].z);
                // If the robot's own leg cannot be built, the path starts at the depot end and
                // TrimLeadingWaypoints shortens what it can.
                if (_field.TryBuildPath(start, _legCells))
                {
                    // The result runs robot, depot, target; smoothing it again lets the route cut
                    // across the junction where line of sight allows.
                    _scratchCells.InsertRange(0, _legCells);
                    PathSmoother.Smooth(_grid, _scratchCells);
                }
            }

            // Cells become world points at ground height through the grid's cell-to-world
            // conversion.
            for (int i = 0; i < _scratchCells.Count; i++)
            {
                _grid.CellToWorld(_scratchCells[i].X, _scratchCells[i].Y, out double px, out double pz);
                path.Add(new Vector3((float)px, 0f, (float)pz));
            }

            // La dernière cellule est le centre de la case de destination, pas
            // la destination elle-même : on la remplace.
            if (path.Count > 0)
            {
                path[path.Count - 1] = destination;
            }
            else
            {
                path.Add(destination);
            }

            // Dropping early waypoints keeps the robot from walking back to a first cell centre
            // when a later waypoint is already in view.
            TrimLeadingWaypoints(robot);
        }

        /// <summary>
        /// Coupe les premiers repères jusqu'au dernier que le robot voit déjà
        /// en ligne droite depuis sa position.
        /// </summary>
        private void TrimLeadingWaypoints(int robot)
        {
            List<Vector3> path = _robotPath[robot];
            if (path.Count < 2 || _grid == null)
            {
                return;
            }

            Cell from = _grid.WorldToCell(_robotPositions[robot].x, _robotPositions[robot].z);

            int drop = 0;
            // Scans from the end so the farthest visible waypoint wins; index 0 is never tested
            // because dropping nothing is the fallback.
            for (int i = path.Count - 1; i >= 1; i--)
            {
                Cell jump = _grid.WorldToCell(path[i].x, path[i].z);
                if (_grid.HasLineOfSight(from, jump))
                {
                    // Example: with five waypoints and the fourth (index 3) visible, drop is 3 and
                    // the path keeps waypoints 3 and 4.
                    drop = i;
                    break;
                }
            }

            if (drop > 0)
            {
                path.RemoveRange(0, drop);
            }
        }

        /// <summary>
        /// Avance le robot le long de son chemin. Renvoie vrai une fois le
        /// dernier point atteint, et s'arrête net à finalArriveRadius de la fin pour ne pas
        /// forcer le robot à rentrer dans la distance d'interaction.
        /// </summary>
        private bool FollowPath(int robot, float deltaTime, float finalArriveRadius)
        {
            List<Vector3> path = _robotPath[robot];
            // An empty path counts as arrived, so callers see an instant arrival.
            if (path.Count == 0)
            {
                return true;
            }

            // Distance budget for this frame, which can pass several waypoints. Example: speed 6
            // and a 0.5 s frame give 3 m; a waypoint 2 m away is reached with 1 m left, which is
            // spent toward the next one before returning false.
            float budget = _robotSpeed * deltaTime;

            while (budget > 0f)
            {
                int index = _robotPathIndex[robot];
                if (index >= path.Count)
                {
                    return true;
                }

                bool last = (index == path.Count - 1);
                // Only the last waypoint has a stop radius; intermediate ones are reached exactly.
                float arrive = last ? finalArriveRadius : 0f;

                Vector3 pos = _robotPositions[robot];
                // Waypoint height is flattened to zero before measuring.
                Vector3 target = new Vector3(path[index].x, 0f, path[index].z);
                Vector3 toTarget = target - pos;
                float distance = toTarget.magnitude;

                float step = distance - arrive;
                // Already inside the stop radius: the final point reports arrival, and an
                // intermediate point is skipped without using budget.
                if (step <= 0f)
                {
                    if (last)
                    {
                        return true;
                    }
                    _robotPathIndex[robot] = index + 1;
                    continue;
                }

                // distance is positive here because step > 0 and arrive >= 0.
                Vector3 direction = toTarget / distance;
                _robotFacing[robot] = direction;

                // The robot moves only to the edge of the stop radius, never onto the final point
                // itself.
                if (budget >= step)
                {
                    _robotPositions[robot] = pos + direction * step;
                    budget -= step;

                    if (last)
                    {
                        return true;
                    }
                    _robotPathIndex[robot] = index + 1;
                }
                else
                {
                    _robotPositions[robot] = pos + direction * budget;
                    return false;
                }
            }

            return false;
        }

        /// <summary>
        /// Réserve le déchet libre dont la distance de marche au dépôt est la
        /// plus proche de celle du robot, plutôt que le plus proche à vol
        /// d'oiseau.
        /// </summary>
        private int ClaimNearestWaste(int robot, Vector3 from)
        {
            Cell cell = _grid.WorldToCell(from.x, from.z);
            float here = _field.DistanceAt(cell);
            // Hors du champ : on compte le robot comme s'il était au dépôt.
            if (float.IsPositiveInfinity(here))
            {
                here = 0f;
            }

            int best = -1;
            float bestScore = float.MaxValue;

            for (int i = 0; i < _wastePositions.Length; i++)
            {
                // Claimed items are skipped so no two autonomous robots chase the same one.
                if (!_wasteAlive[i] || _wasteClaimedBy[i] >= 0)
                {
                    continue;
                }

                // Score is the gap between the item's walking distance to the depot and the
                // robot's own. Example: a robot at 30 m with free items at 28 m and 40 m scores 2
                // and 10 and claims the 28 m one, even if the other lies closer in a straight
                // line.
                float score = Mathf.Abs(_wastePathDistance[i] - here);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            // Ties keep the lowest index because only a strictly smaller score replaces the best;
            // -1 is returned when nothing is free.
            if (best >= 0)
            {
                _wasteClaimedBy[best] = robot;
            }

            return best;
        }

        private void ReleaseClaim(int robot)
        {
            int target = _robotTarget[robot];
            // Clears the item's claim only if this robot still holds it, so a claim since taken by
            // another robot is left intact.
            if (target >= 0 && target < _wasteClaimedBy.Length && _wasteClaimedBy[target] == robot)
            {
                _wasteClaimedBy[target] = -1;
            }
            _robotTarget[robot] = -1;
        }

        private Vector3 DepotPosition()
        {
            // Origin when no depot is assigned.
            return _depot != null ? _depot.position : Vector3.zero;
        }
        #endregion

        #region Mesures
        private void StartRun()
        {
            // A run with nothing reachable never becomes active and so never records a result.
            _runActive = _wasteRemaining > 0;
            _runFinished = false;
            _runTainted = false;
            _runDuration = 0f;
            // Configuration is recorded at start so a later toggle does not relabel the result;
            // SpawnRobots updates the robot count while a run is active.
            _runRobots = _robotCount;
            _runWaste = _wasteCount;
            _runObstacles = _obstaclesEnabled;
        }

        private void UpdateRun()
        {
            // Fin du nettoyage : plus de déchets au sol et plus rien en main.
            if (!_runActive || _wasteRemaining > 0 || AnyCarrying())
            {
                return;
            }

            // Clearing the active flag makes the result get recorded exactly once per run.
            _runActive = false;
            _runFinished = true;
            // _elapsed was reset when waste spawned, so this is the time since the run started.
            _runDuration = _elapsed;

            var run = new RunResult
            {
                Robots = _runRobots,
                Waste = _runWaste,
                Duration = _runDuration,
                Tainted = _runTainted,
                Obstacles = _runObstacles,
            };

            // Added both in memory and on disk, so the new result appears in averages immediately.
            _history.Add(run);
            AppendToCsv(run);
        }

        private bool AnyCarrying()
        {
            for (int i = 0; i < _robotCount; i++)
            {
                if (_robotCarrying[i])
                {
                    return true;
                }
            }
            return false;
        }

        private bool TryAverage(int robots, int waste, bool obstacles, out float average, out int count)
        {
            float sum = 0f;
            count = 0;

            foreach (var run in _history)
            {
                // Only clean runs with the same robots, waste and obstacle setting are averaged;
                // returns false with average 0 when none match.
                if (run.Tainted || run.Robots != robots || run.Waste != waste || run.Obstacles != obstacles)
                {
                    continue;
                }

                sum += run.Duration;
                count++;
            }

            average = count > 0 ? sum / count : 0f;
            return count > 0;
        }

        private void LoadHistory()
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            try
            {
                // Same file name that AppendToCsv uses.
                string path = System.IO.Path.Combine(Application.persistentDataPath, "releves-zone.csv");
                if (!System.IO.File.Exists(path))
                {
                    return;
                }

                // The path is remembered only when the file exists; otherwise AppendToCsv creates
                // the file with a header on the first result.
                _csvPath = path;
                // Le fichier tient tous les relevés : relu à chaque activation, il remplace la liste.
                _history.Clear();
                foreach (string line in System.IO.File.ReadAllLines(path))
                {
                    string[] cells = line.Split(';');
                    // At least six columns are needed for the skew flag. The header line fails the
                    // integer parse and is skipped, as is any malformed line. Duration is parsed
                    // with the invariant culture, matching how it is written.
                    if (cells.Length < 6 ||
                        !int.TryParse(cells[1], out int robots) ||
                        !int.TryParse(cells[2], out int waste) ||
                        !float.TryParse(cells[3], System.Globalization.NumberStyles.Float, culture, out float duration))
                    {
                        continue;
                    }

                    // La septième colonne, les obstacles, peut manquer aux anciens relevés.
                    bool obstacles = cells.Length >= 7 && cells[6].Trim() == "oui";

                    _history.Add(new RunResult
                    {
                        Robots = robots,
                        Waste = waste,
                        Duration = duration,
                        Tainted = cells[5].Trim() == "oui",
                        Obstacles = obstacles,
                    });
                }
            }
            catch (System.Exception e)
            {
                // A read error keeps whatever lines were loaded before it and only logs a warning.
                Debug.LogWarning("Lecture des relevés impossible : " + e.Message);
            }
        }

        /// <summary>
        /// Une ligne par run terminé. Ouvrir le fichier dans un tableur suffit à
        /// tracer la courbe de cadence selon le nombre de robots.
        /// </summary>
        private void AppendToCsv(RunResult run)
        {
            var culture = System.Globalization.CultureInfo.InvariantCulture;

            try
            {
                if (string.IsNullOrEmpty(_csvPath))
                {
                    _csvPath = System.IO.Path.Combine(Application.persistentDataPath, "releves-zone.csv");
                    if (!System.IO.File.Exists(_csvPath))
                    {
                        // The header is written only when the file does not exist yet.
                        System.IO.File.WriteAllText(_csvPath, "horodatage;robots;dechets;duree_s;debit_par_s;faussee;obstacles\n");
                    }
                }

                // Items per second: 1000 items in 80 s gives 12.50; a zero duration gives 0.
                float throughput = run.Duration > 0f ? run.Waste / run.Duration : 0f;
                // Invariant culture keeps a dot as the decimal separator so LoadHistory can parse
                // the line back; fields are separated by semicolons in header order.
                string line = string.Format(
                    culture,
                    "{0:yyyy-MM-dd HH:mm:ss};{1};{2};{3:F2};{4:F2};{5};{6}\n",
                    System.DateTime.Now, run.Robots, run.Waste, run.Duration, throughput,
                    run.Tainted ? "oui" : "non", run.Obstacles ? "oui" : "non");

                System.IO.File.AppendAllText(_csvPath, line);
            }
            catch (System.Exception e)
            {
                Debug.LogWarning("Écriture du relevé impossible : " + e.Message);
            }
        }
        #endregion

        #region Contrôle direct
        /// <summary>
        /// Un relâchement au contact d'un robot le prend en main ; une fois en
        /// main, un relâchement au sol le fait se déplacer, sur un déchet il le
        /// ramasse et au centre il le dépose.
        ///
        /// Le point touché est obtenu en coupant le rayon de la caméra avec le
        /// plan horizontal où vivent les robots.
        /// </summary>
        private void ReadPointerOrders()
        {
            if (SuppressPointerOrders)
            {
                return;
            }

            Pointer pointer = Pointer.current;
            // Orders fire on release rather than on press so a camera drag can be told apart from
            // a tap.
            if (pointer == null || _camera == null || !pointer.press.wasReleasedThisFrame)
            {
                return;
            }

            // Un relâchement après un tirage n'est pas un tap.
            if (_rig != null && _rig.DragPixels > _tapThresholdPixels)
            {
                return;
            }

            // y is measured from the bottom. The bottom 24 % of the screen is always reserved, and
            // with the bench shown so is everything below the chart panel, converted from top-down
            // GUI coordinates; the panel is the one computed by the last OnGUI.
            Vector2 screen = pointer.position.ReadValue();

            // Le bas de l'écran porte les boutons du banc, jusque sous la courbe :
            // un tap dessus n'est pas un ordre donné au sol.
            if (screen.y < Screen.height * 0.24f || (_showBenchUi && screen.y < Screen.height - _chartPanel.yMax))
            {
                return;
            }

            // The chart is tested in GUI coordinates, so y is flipped.
            if (_showChart && _chartPanel.Contains(new Vector2(screen.x, Screen.height - screen.y)))
            {
                return;
            }

            if (!TryPickGround(screen, out Vector3 point))
            {
                return;
            }

            // A tap near any robot takes it over, ahead of any order to the held robot.
            int nearestRobot = NearestRobot(point);
            if (nearestRobot >= 0)
            {
                TakeControl(nearestRobot);
                return;
            }

            if (_controlled < 0)
            {
                return;
            }

            // Ordre en main : zone de livraison d'abord, puis déchet (à vide), puis sol libre.
            Vector3 depot = DepotPosition();
            // With default values the depot zone reaches 10 m from the depot.
            float toDepot = (new Vector3(point.x, 0f, point.z) - depot).magnitude;
            if (toDepot <= _depotRadius + _pickTolerance)
            {
                PlanToDepot(_controlled);
                _lastOrder = "rapporter au centre";
                return;
            }

            int nearestWaste = NearestWaste(point);
            // Waste orders apply only to an empty-handed robot; a loaded one tapping near waste
            // just moves there.
            if (nearestWaste >= 0 && !_robotCarrying[_controlled])
            {
                // The robot's previous claim is released, then it claims the tapped item directly
                // whatever claim the item already has.
                ReleaseClaim(_controlled);
                _wasteClaimedBy[nearestWaste] = _controlled;
                _robotTarget[_controlled] = nearestWaste;
                // Pickup starts from zero for the new item.
                _robotPickupTimer[_controlled] = 0f;
                PlanToWaste(_controlled, nearestWaste);
                _lastOrder = "ramasser un déchet";
                return;
            }

            PlanToPoint(_controlled, point);
            _lastOrder = "se déplacer";
        }

        private void TakeControl(int robot)
        {
            // Le prédécesseur reprend une routine de ramassage propre plutôt
            // qu'un état manuel gelé ailleurs sur le terrain.
            if (_controlled >= 0 && _controlled != robot)
            {
                _robotManual[_controlled] = false;
                EnterState(_controlled, StateSeek);
            }

            if (_runActive)
            {
                // Le nettoyage est en cours chronométré : l'intervention
                // falsifie la mesure, on le trace.
                _runTainted = true;
            }

            _controlled = robot;
            // The manual flag keeps the robot idle between orders and stops it claiming work; its
            // claim is released so others can take its item.
            _robotManual[robot] = true;
            ReleaseClaim(robot);
            EnterState(robot, StateIdle);
            _lastOrder = "en attente d'ordre";
        }

        private void ReleaseControl()
        {
            // The bounds check covers a held index already past the shrunk robot arrays; in that
            // case only the index is cleared.
            if (_controlled >= 0 && _controlled < _robotCount)
            {
                _robotManual[_controlled] = false;
                EnterState(_controlled, StateSeek);
            }

            _controlled = -1;
            _lastOrder = "";

            // The camera stops following.
            _rig?.SetFollowPoint(null);
        }

        private void FollowControlledRobot()
        {
            if (_rig == null)
            {
                return;
            }

            // Called every frame so the camera tracks the held robot as it moves.
            if (_controlled >= 0 && _controlled < _robotCount)
            {
                _rig.SetFollowPoint(_robotPositions[_controlled]);
            }
            else
            {
                _rig.SetFollowPoint(null);
            }
        }

        /// <summary>Intersection du rayon tactile avec le plan du sol (y = 0).</summary>
        private bool TryPickGround(Vector2 screenPosition, out Vector3 point)
        {
            point = default;

            Ray ray = _camera.ScreenPointToRay(screenPosition);
            // A nearly horizontal ray never meets the ground plane.
            if (Mathf.Abs(ray.direction.y) < 1e-5f)
            {
                return false;
            }

            // Ray parameter where height reaches zero: an origin 40 m up with a direction y of
            // -0.5 gives t = 80.
            float t = -ray.origin.y / ray.direction.y;
            // Negative t means the plane lies behind the camera.
            if (t < 0f)
            {
                return false;
            }

            point = ray.origin + ray.direction * t;
            return true;
        }

        private int NearestRobot(Vector3 point)
        {
            int best = -1;
            // Starting from the squared tolerance means only a robot within 4 m (16 m² by default)
            // can win; -1 when none is that close.
            float bestSqr = _pickTolerance * _pickTolerance;
            Vector3 flat = new Vector3(point.x, 0f, point.z);

            for (int i = 0; i < _robotCount; i++)
            {
                // Robot height is not flattened, unlike the tapped point.
                float d = (_robotPositions[i] - flat).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = i;
                }
            }
            return best;
        }

        private int NearestWaste(Vector3 point)
        {
            int best = -1;
            float bestSqr = _pickTolerance * _pickTolerance;
            Vector3 flat = new Vector3(point.x, 0f, point.z);

            for (int i = 0; i < _wastePositions.Length; i++)
            {
                if (!_wasteAlive[i])
                {
                    continue;
                }

                // Compares on the ground plane, alive items only.
                float d = (new Vector3(_wastePositions[i].x, 0f, _wastePositions[i].z) - flat).sqrMagnitude;
                if (d < bestSqr)
                {
                    bestSqr = d;
                    best = i;
                }
            }
            return best;
        }
        #endregion

        #region Rendu instancié
        // Toutes les instances de même mesh et de même matériau partent dans un
        // seul appel de dessin instancié : le coût de dessin se paie sur le GPU.
        private void Render()
        {
            if (_wasteMesh == null || _robotMesh == null)
            {
                return;
            }

            // One shared bound for all draws, 1.5 zone widths across and 20 m high, so culling
            // keeps the whole field.
            Bounds bounds = new Bounds(Vector3.zero, new Vector3(_zoneSize * 1.5f, 20f, _zoneSize * 1.5f));

            // Matrix lists are rebuilt from scratch every frame.
            _wasteMatrices.Clear();
            for (int i = 0; i < _wastePositions.Length; i++)
            {
                if (_wasteAlive[i])
                {
                    _wasteMatrices.Add(Matrix4x4.TRS(_wastePositions[i], Quaternion.identity, Vector3.one * _wasteScale));
                }
            }

            _idleRobotMatrices.Clear();
            _carryingRobotMatrices.Clear();
            _controlledRobotMatrices.Clear();

            for (int i = 0; i < _robotCount; i++)
            {
                // A zero facing vector is not a valid look direction, so forward is used instead.
                Quaternion rotation = Quaternion.LookRotation(_robotFacing[i].sqrMagnitude > 0.001f ? _robotFacing[i] : Vector3.forward);
                bool controlled = (i == _controlled);
                // The held robot is drawn 35 % larger.
                float size = controlled ? _robotScale * 1.35f : _robotScale;
                Matrix4x4 matrix = Matrix4x4.TRS(
                    _robotPositions[i] + Vector3.up * (size * 0.5f),
                    rotation,
                    new Vector3(size * 0.7f, size * 0.7f, size));

                // Each robot lands in exactly one list: held first, then carrying, then idle.
                if (controlled)
                {
                    _controlledRobotMatrices.Add(matrix);
                }
                else if (_robotCarrying[i])
                {
                    _carryingRobotMatrices.Add(matrix);
                }
                else
                {
                    _idleRobotMatrices.Add(matrix);
                }
            }

            // Obstacles fall back to the waste mesh and material when none are assigned.
            DrawInstanced(_obstacleMaterial != null ? _obstacleMaterial : _wasteMaterial, _obstacleMesh != null ? _obstacleMesh : _wasteMesh, _obstacleMatrices, bounds);
            DrawInstanced(_wasteMaterial, _wasteMesh, _wasteMatrices, bounds);
            DrawInstanced(_robotMaterial, _robotMesh, _idleRobotMatrices, bounds);
            DrawInstanced(_robotCarryingMaterial != null ? _robotCarryingMaterial : _robotMaterial, _robotMesh, _carryingRobotMatrices, bounds);
            // The held robot's material falls back to the carrying one, then to the default.
            DrawInstanced(_robotControlledMaterial != null ? _robotControlledMaterial : _robotCarryingMaterial != null ? _robotCarryingMaterial : _robotMaterial, _robotMesh, _controlledRobotMatrices, bounds);
        }

        private static void DrawInstanced(Material material, Mesh mesh, List<Matrix4x4> matrices, Bounds bounds)
        {
            // Nothing is drawn without a material or mesh, or with no instances.
            if (material == null || mesh == null || matrices.Count == 0)
            {
                return;
            }

            RenderParams rp = new RenderParams(material)
            {
                worldBounds = bounds,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
            };

            // Instances go out in chunks of BatchLimit: 1200 matrices become draws of 500, 500 and
            // 200.
            for (int offset = 0; offset < matrices.Count; offset += BatchLimit)
            {
                int count = Mathf.Min(BatchLimit, matrices.Count - offset);
                // Batch is static and reused by every call.
                matrices.CopyTo(offset, Batch, 0, count);
                Graphics.RenderMeshInstanced(rp, mesh, 0, Batch, count, 0);
            }
        }
        #endregion

        #region Entrées et affichage
        /// <summary>
        /// Sized to BatchLimit, a constant, so its value is fixed here even though it is declared
        /// further down.
        /// </summary>
        private static readonly Matrix4x4[] Batch = new Matrix4x4[BatchLimit];
        private static readonly int[] RobotPresets = { 1, 10, 50, 100, 250 };
        private static readonly int[] WastePresets = { 500, 1000, 2000 };

        private void ReadHotkeys()
        {
            Keyboard kb = Keyboard.current;
            if (kb == null)
            {
                return;
            }

            if (kb.escapeKey.wasPressedThisFrame)
            {
                // Escape releases control even when the bench interface is hidden.
                ReleaseControl();
            }

            // Preset keys work only with the bench interface shown.
            if (!_showBenchUi)
            {
                return;
            }

            if (kb.digit1Key.wasPressedThisFrame) SpawnRobots(RobotPresets[0]);
            if (kb.digit2Key.wasPressedThisFrame) SpawnRobots(RobotPresets[1]);
            if (kb.digit3Key.wasPressedThisFrame) SpawnRobots(RobotPresets[2]);
            if (kb.digit4Key.wasPressedThisFrame) SpawnRobots(RobotPresets[3]);
            if (kb.digit5Key.wasPressedThisFrame) SpawnRobots(RobotPresets[4]);

            if (kb.wKey.wasPressedThisFrame) SpawnWaste(WastePresets[0]);
            if (kb.xKey.wasPressedThisFrame) SpawnWaste(WastePresets[1]);
            if (kb.cKey.wasPressedThisFrame) SpawnWaste(WastePresets[2]);
            // R restarts with the current waste count.
            if (kb.rKey.wasPressedThisFrame) SpawnWaste(_wasteCount);

            if (kb.oKey.wasPressedThisFrame) ToggleObstacles();
        }

        private void ToggleObstacles()
        {
            _obstaclesEnabled = !_obstaclesEnabled;
            BuildTerrain();
            // Waste is respawned because the old positions and distances belong to the previous
            // field.
            SpawnWaste(_wasteCount);
        }

        private void OnGUI()
        {
            // The style is rebuilt on every call so the font follows the screen height.
            var labelStyle = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.024f),
                normal = { textColor = Color.white },
            };

            float ips = _frameTimeAverage > 0f ? 1f / _frameTimeAverage : 0f;
            // The rate is shown as 0 until half a second has elapsed.
            float rate = _elapsed > 0.5f ? _collected / _elapsed : 0f;

            // Without the bench only a short summary is shown, and the chart panel is not
            // recomputed.
            if (!_showBenchUi)
            {
                string summary = $"{ips:F0} ips    Déchets au sol : {_wasteRemaining} / {_wasteCount}";
                if (_controlled >= 0)
                {
                    summary += "\nROBOT EN MAIN — " + StateName(_robotState[_controlled]) +
                               (_robotCarrying[_controlled] ? " · chargé" : "");
                }

                GUI.Label(new Rect(16f, 16f, Screen.width * 0.42f, Screen.height * 0.18f), summary, labelStyle);
                return;
            }

            string info =
                $"{ips:F0} ips   {_frameTimeAverage * 1000f:F1} ms   " +
                $"terrain : {(_obstaclesEnabled ? "ENCOMBRÉ" : "nu")}\n" +
                $"Robots : {_robotCount}    Déchets : {_wasteRemaining} / {_wasteCount}\n" +
                $"Ramassés : {_collected}    Débit : {rate:F1} /s    Abandons : {_stuckRecoveries}\n" +
                RunLine() + "\n";

            info += _controlled >= 0
                ? $"ROBOT {_controlled} EN MAIN — {StateName(_robotState[_controlled])}" +
                  (_robotCarrying[_controlled] ? " · chargé" : "") + $"   [{_lastOrder}]\n" +
                  "Toucher le sol = aller · un déchet = ramasser · le centre = déposer"
                : "Toucher un robot pour le prendre en main";

            GUI.Label(new Rect(16f, 16f, Screen.width * 0.7f, Screen.height * 0.42f), info, labelStyle);

            var style = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.023f),
            };

            // Buttons are at least 118 pixels tall.
            float buttonHeight = Mathf.Max(Screen.height * 0.085f, 118f);
            float gap = Screen.height * 0.012f;
            float wasteRowY = Screen.height - buttonHeight - gap;
            float robotRowY = wasteRowY - buttonHeight - gap;

            // Rangée du haut : effectifs, puis la courbe et le terrain.
            int robotSlots = RobotPresets.Length + 2;
            // The top row holds the five robot presets plus the chart and terrain buttons; a 1920
            // by 1080 screen gives a gap near 13 px and buttons about 259 px wide.
            float robotWidth = (Screen.width - gap * (robotSlots + 1)) / robotSlots;

            for (int i = 0; i < RobotPresets.Length; i++)
            {
                Rect rect = new Rect(gap + i * (robotWidth + gap), robotRowY, robotWidth, buttonHeight);
                if (GUI.Button(rect, $"{RobotPresets[i]} rob.", style))
                {
                    SpawnRobots(RobotPresets[i]);
                }
            }

            Rect chartRect = new Rect(gap + RobotPresets.Length * (robotWidth + gap), robotRowY, robotWidth, buttonHeight);
            if (GUI.Button(chartRect, _showChart ? "Masquer" : "Courbe", style))
            {
                _showChart = !_showChart;
            }

            Rect terrainRect = new Rect(gap + (RobotPresets.Length + 1) * (robotWidth + gap), robotRowY, robotWidth, buttonHeight);
            if (GUI.Button(terrainRect, _obstaclesEnabled ? "Terrain nu" : "Obstacles", style))
            {
                ToggleObstacles();
            }

            // Rangée du bas : nombre de déchets, puis relance ou relâchement.
            int wasteSlots = WastePresets.Length + 1;
            float wasteWidth = (Screen.width - gap * (wasteSlots + 1)) / wasteSlots;

            for (int i = 0; i < WastePresets.Length; i++)
            {
                Rect rect = new Rect(gap + i * (wasteWidth + gap), wasteRowY, wasteWidth, buttonHeight);
                if (GUI.Button(rect, $"{WastePresets[i]} déch.", style))
                {
                    SpawnWaste(WastePresets[i]);
                }
            }

            Rect altRect = new Rect(gap + WastePresets.Length * (wasteWidth + gap), wasteRowY, wasteWidth, buttonHeight);
            // The fourth bottom button releases the held robot if there is one, and otherwise
            // restarts the waste.
            if (_controlled >= 0)
            {
                if (GUI.Button(altRect, "Relâcher", style)) ReleaseControl();
            }
            else if (GUI.Button(altRect, "Relancer", style))
            {
                SpawnWaste(_wasteCount);
            }

            float chartTop = Screen.height * 0.2f;
            // The panel spans from 20 % of the screen height down to just above the robot row, at
            // least 120 px tall; ReadPointerOrders uses it on the next frame to ignore taps.
            _chartPanel = new Rect(
                Screen.width * 0.3f,
                chartTop,
                Screen.width * 0.68f,
                Mathf.Max(120f, robotRowY - chartTop - gap));

            if (_showChart)
            {
                DrawChart(labelStyle);
            }
        }

        private void DrawChart(GUIStyle labelStyle)
        {
            // Un terrain encombré met un peu plus longtemps : les relevés se
            // comparent donc par configuration, pas tous ensemble.
            var totals = new SortedDictionary<int, float>();
            var counts = new SortedDictionary<int, int>();

            foreach (var run in _history)
            {
                // Only clean runs with the current waste count and obstacle setting are drawn,
                // grouped by robot count in ascending order.
                if (run.Tainted || run.Waste != _wasteCount || run.Obstacles != _obstaclesEnabled)
                {
                    continue;
                }

                // TryGetValue yields 0 for a new key, so the first run of a group starts both the
                // count and the total.
                counts.TryGetValue(run.Robots, out int count);
                totals.TryGetValue(run.Robots, out float sum);
                counts[run.Robots] = count + 1;
                totals[run.Robots] = sum + run.Duration;
            }

            GUI.color = new Color(0.04f, 0.05f, 0.07f, 0.88f);
            GUI.DrawTexture(_chartPanel, Texture2D.whiteTexture);
            GUI.color = Color.white;

            GUI.Label(
                new Rect(_chartPanel.x + 14f, _chartPanel.y + 8f, _chartPanel.width - 28f, 40f),
                $"Durée selon l'effectif — {_wasteCount} déchets, terrain " +
                (_obstaclesEnabled ? "encombré" : "nu"),
                labelStyle);

            if (counts.Count == 0)
            {
                GUI.Label(
                    new Rect(_chartPanel.x + 14f, _chartPanel.y + 54f, _chartPanel.width - 28f, 80f),
                    "Aucun relevé pour cette configuration.",
                    labelStyle);
                return;
            }

            float max = 0f;
            foreach (var pair in totals)
            {
                // Bars are scaled to the largest average, which gets the full height.
                max = Mathf.Max(max, pair.Value / counts[pair.Key]);
            }
            if (max <= 0f)
            {
                return;
            }

            float top = _chartPanel.y + 52f;
            float bottom = _chartPanel.yMax - 46f;
            float height = bottom - top;
            float left = _chartPanel.x + 16f;
            float width = _chartPanel.width - 32f;
            float slot = width / counts.Count;
            float barWidth = Mathf.Min(slot * 0.6f, 90f);

            GUI.color = new Color(1f, 1f, 1f, 0.25f);
            GUI.DrawTexture(new Rect(left, bottom, width, 2f), Texture2D.whiteTexture);
            GUI.color = Color.white;

            int index = 0;
            foreach (var pair in totals)
            {
                int robots = pair.Key;
                float avg = pair.Value / counts[robots];
                // Averages of 80 s and 40 s give bars at full and half height.
                float barHeight = height * (avg / max);
                float x = left + slot * (index + 0.5f);

                // The bar for the current team size is highlighted.
                GUI.color = robots == _robotCount
                    ? new Color(0.3f, 0.85f, 1f, 0.95f)
                    : new Color(0.55f, 0.7f, 0.55f, 0.85f);
                GUI.DrawTexture(new Rect(x - barWidth * 0.5f, bottom - barHeight, barWidth, barHeight), Texture2D.whiteTexture);
                GUI.color = Color.white;

                GUI.Label(new Rect(x - slot * 0.5f, bottom - barHeight - 32f, slot, 30f), $"{avg:F0}s", labelStyle);
                // The label shows the robot count and how many runs were averaged, for example
                // 10×3.
                GUI.Label(new Rect(x - slot * 0.5f, bottom + 4f, slot, 34f), $"{robots}×{counts[robots]}", labelStyle);
                index++;
            }
        }

        private string RunLine()
        {
            if (_runFinished)
            {
                // The rate uses the waste count at run start, including any items that were
                // unreachable.
                float rate = _runDuration > 0f ? _runWaste / _runDuration : 0f;
                string line = $"NETTOYÉ en {_runDuration:F1} s — {_runRobots} rob. / {_runWaste} déch. — {rate:F1} /s";

                if (_runTainted)
                {
                    line += "   (faussé)";
                }

                // The average includes the run just finished, since it was already added to
                // history.
                if (TryAverage(_runRobots, _runWaste, _runObstacles, out float avg, out int count))
                {
                    line += $"\nMoyenne : {avg:F1} s sur {count} relevé{(count > 1 ? "s" : "")}" +
                            $"   ·   {_history.Count} au total";
                }

                return line;
            }

            if (_runActive)
            {
                // While running, elapsed time serves as a live stopwatch.
                return $"Chrono : {_elapsed:F1} s   ({_runRobots} rob. / {_runWaste} déch.)" +
                       (_runTainted ? "   (faussé)" : "");
            }

            return "";
        }

        private static string StateName(int state)
        {
            switch (state)
            {
                case StateSeek:    return "cherche";
                case StateToWaste: return "va au déchet";
                case StateToDepot: return "rentre au centre";
                case StateToPoint: return "se déplace";
                default:           return "en attente";
            }
        }
        #endregion

        #region État
        /// <summary>
        /// Instances per draw call.
        /// </summary>
        private const int BatchLimit = 500;

        /// <summary>
        /// Robot states stored as plain ints in _robotState; StateName and Diagnostics treat any
        /// other value as idle.
        /// </summary>
        private const int StateSeek = 0;
        private const int StateToWaste = 1;
        private const int StateToDepot = 2;
        private const int StateToPoint = 3;
        private const int StateIdle = 4;

        /// <summary>
        /// Reused every frame to avoid reallocating; obstacle matrices are filled only when terrain
        /// is built.
        /// </summary>
        private readonly List<Matrix4x4> _obstacleMatrices = new List<Matrix4x4>();
        private readonly List<Matrix4x4> _wasteMatrices = new List<Matrix4x4>();
        private readonly List<Matrix4x4> _idleRobotMatrices = new List<Matrix4x4>();
        private readonly List<Matrix4x4> _carryingRobotMatrices = new List<Matrix4x4>();
        private readonly List<Matrix4x4> _controlledRobotMatrices = new List<Matrix4x4>();
        // Réutilisés pour chaque itinéraire : un tampon pour le chemin, un pour le tronçon du robot au centre.
        private readonly List<Cell> _scratchCells = new List<Cell>();
        private readonly List<Cell> _legCells = new List<Cell>();

        #region Rendu
        [Header("Références")]
        [SerializeField] private Camera _camera;
        [SerializeField] private ZoneCameraRig _rig;

        [Header("Obstacles")]
        [SerializeField] private bool _obstaclesEnabled;
        [SerializeField] private Mesh _obstacleMesh;
        [SerializeField] private Material _obstacleMaterial;

        [SerializeField] private Mesh _wasteMesh;
        [SerializeField] private Material _wasteMaterial;
        [SerializeField] private Mesh _robotMesh;
        [SerializeField] private Material _robotMaterial;
        [SerializeField] private Material _robotCarryingMaterial;
        [SerializeField] private Material _robotControlledMaterial;
        #endregion

        /// <summary>
        /// Replaced on every terrain build; the distance field is derived from it and the depot
        /// cell.
        /// </summary>
        private ObstacleGrid _grid;
        private DistanceField _field;

        private Vector3[] _wastePositions;
        /// <summary>
        /// Per-waste arrays share one index and are reallocated together by SpawnWaste.
        /// </summary>
        private bool[] _wasteAlive;
        /// <summary>
        /// Index of the robot holding the claim, or -1.
        /// </summary>
        private int[] _wasteClaimedBy;
        private float[] _wastePathDistance;   // chemin vers le dépôt ; infini si inatteignable
        /// <summary>
        /// Items alive on the ground; a carried item is no longer counted.
        /// </summary>
        private int _wasteRemaining;

        /// <summary>
        /// Per-robot arrays share one index, are resized together in SpawnRobots, and have length
        /// _robotCount.
        /// </summary>
        private Vector3[] _robotPositions;
        private Vector3[] _robotFacing;
        private Vector3[] _robotOrderPoint;
        /// <summary>
        /// World-space waypoints, consumed from _robotPathIndex onward.
        /// </summary>
        private List<Vector3>[] _robotPath;
        private int[] _robotPathIndex;
        /// <summary>
        /// Claimed waste index, or -1.
        /// </summary>
        private int[] _robotTarget;
        private int[] _robotState;
        /// <summary>
        /// True for the held robot, which then acts only on orders.
        /// </summary>
        private bool[] _robotManual;
        private bool[] _robotCarrying;
        private float[] _robotPickupTimer;
        private float[] _robotStateTimer;

        private int _collected;
        private int _stuckRecoveries;
        private float _frameTimeAverage;
        private float _elapsed;
        private System.Random _random;
        /// <summary>
        /// Index of the held robot, or -1.
        /// </summary>
        private int _controlled = -1;
        /// <summary>
        /// Text of the last order, shown in the bench overlay.
        /// </summary>
        private string _lastOrder = "";

        #region Mesures
        /// <summary>
        /// One finished run, as kept in history and written to the CSV.
        /// </summary>
        private struct RunResult
        {
            public int Robots;
            public int Waste;
            public float Duration;
            public bool Tainted;
            public bool Obstacles;
        }

        /// <summary>
        /// Holds the loaded CSV lines plus every run finished since enable.
        /// </summary>
        private readonly List<RunResult> _history = new List<RunResult>();

        private bool _runActive;
        private bool _runFinished;
        private float _runDuration;
        private bool _runTainted;
        private bool _runObstacles;
        private int _runRobots;
        private int _runWaste;
        private string _csvPath;
        private bool _showChart;
        /// <summary>
        /// Recomputed in OnGUI while the bench interface is shown, and also used to filter taps.
        /// </summary>
        private Rect _chartPanel;
        #endregion
        #endregion
    }
}
