/*
 * Runs a restoration sandbox on top of a waste-collection zone: three grid maps (soiled soil,
 * soiled water, aridity) start polluted, and machines the player places clean them while feeding a
 * stock economy. Each Update advances every machine by the scaled frame time, reads the pointer to
 * place or dismantle a machine, then checks whether the waste and all three maps are done.
 * LateUpdate rebuilds the map texture every quarter second of real time and draws the map, reach
 * rings, bases and machines in instanced batches. OnGUI draws the side panel, and the rectangle it
 * stores is what the next Update uses to keep panel clicks off the ground. Apart from the starting
 * amount and dismantling refunds, metal comes in through the zone's WasteDelivered event.
 */
using System.Collections.Generic;
using LANDANIX.Core.Economy;
using LANDANIX.Core.Restoration;
using UnityEngine;
using UnityEngine.InputSystem;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Boucle complète de la maquette : des cartes de pollution (sol, eau, aridité)
    /// que les machines effacent, et un bilan en stocks (§2) qui dit si la zone est
    /// encore achevable.
    /// </summary>
    /// <remarks>
    /// <para>
    /// Rien ne pollue de l'extérieur : la carte part de ce qui est dans la pièce
    /// (sols souillés, eau souillée, terre asséchée). La seule ressource qui entre
    /// dans la zone est le métal des déchets que les collecteurs rapportent.
    /// </para>
    /// <para>
    /// Les <b>collecteurs</b> rapportent du métal, qui finance les machines ;
    /// les <b>machines restauratrices</b> réclament toutes du métal, l'épurateur
    /// aussi de l'hydrocarbure, et les irrigateurs consomment l'eau des pompes.
    /// </para>
    /// </remarks>
    public sealed class SandboxRestoration : MonoBehaviour
    {
        #region Machines

        /// <summary>Les quatre espèces, dans l'ordre du bouton qui les pose.</summary>
        private const int MachineTypeCount = 4;

        #endregion
        #region Inspecteur

        /// <summary>
        /// Every use of _zone is null-checked, but without it no waste metal arrives and
        /// CheckCompletion returns early, so the zone can never be finished.
        /// </summary>
        [Header("Références")]
        [SerializeField] private SandboxZone _zone;
        /// <summary>
        /// Needed for placement: ReadPlacement stops before any preview or click when this is null.
        /// </summary>
        [SerializeField] private Camera _camera;
        /// <summary>
        /// Optional; only its DragPixels is read, to tell a pan gesture from a click.
        /// </summary>
        [SerializeField] private ZoneCameraRig _rig;

        [Header("Terrain")]
        [SerializeField] private float _zoneSize = 120f;
        /// <summary>
        /// Grid step of the three maps. StillNeeded also uses it to turn a machine's disc into a
        /// cell count.
        /// </summary>
        [SerializeField] private float _mapCellSize = 2f;
        /// <summary>
        /// X is world X and Y is world Z. The pool is a disc: IsPlacementValid, ResetZone and
        /// RefreshMap each test it by distance, not by map content.
        /// </summary>
        [SerializeField] private Vector2 _waterCentre = new(-32f, 30f);
        /// <summary>
        /// With a 25 m radius, any point within 25 m of the centre counts as water, and epurateurs
        /// and pumps may stand up to 25 + _machineRadius from it.
        /// </summary>
        [SerializeField] private float _waterRadius = 25f;

        [Header("Économie")]
        [Tooltip("Doit rester à zéro : aucune matière n'entre dans une zone depuis " +
                 "l'extérieur (§1). L'amorce n'est pas du métal offert, c'est le robot initial.")]
        [SerializeField] private float _startingMetal = 0f;
        [Tooltip("Métal rendu par déchet rapporté au dépôt. Curseur principal du facteur de mou.")]
        [SerializeField] private float _metalPerWaste = 0.8f;
        [Tooltip("Part rendue au démontage. Basse exprès : c'est ce qui punit la " +
                 "stratégie « couvrir la carte, tout démonter, recouvrir avec le type suivant ».")]
        [SerializeField] private float _recoveryRate = 0.5f;

        [Header("Capacité de stockage")]
        [Tooltip("Plafonds des ressources intermédiaires. Sans eux, on peut vider une étape " +
                 "entière avant d'entamer la suivante et les machines ne coexistent jamais.")]
        [SerializeField] private float _hydroCap = 45f;
        /// <summary>
        /// Same clamp rule as _hydroCap, for water from the pumps.
        /// </summary>
        [SerializeField] private float _eauCap = 30f;
        /// <summary>
        /// All the cost fields are read afresh by CostOf or CollecteurCost on every call, including
        /// the panel's affordability checks.
        /// </summary>
        [SerializeField] private float _collecteurMetal = 8f;
        [SerializeField] private float _depollueurMetal = 15f;
        [SerializeField] private float _epurateurMetal = 20f;
        [SerializeField] private float _epurateurHydro = 15f;
        [SerializeField] private float _pompeMetal = 18f;
        [SerializeField] private float _irrigateurMetal = 10f;

        [Header("Restaurateurs")]
        [SerializeField] private float _machineRadius = 15f;
        [Tooltip("Rayon de la base indestructible. C'est l'empreinte au sol de la machine qui " +
                 "était posée là — elle ne grandit pas au démontage.")]
        [SerializeField] private float _baseRadius = 2f;
        [Tooltip("Pollution retirée par cellule et par seconde.")]
        [SerializeField] private float _cleanRate = 0.005f;
        /// <summary>
        /// Multiplies whatever the soil map's CleanDisc returns into hydrocarbon, before the hydro
        /// cap is applied.
        /// </summary>
        [SerializeField] private float _hydroPerPollution = 0.05f;
        [Tooltip("Hydrocarbure rendu par l'épuration de l'eau : ce qui la souillait avait ruisselé du sol. " +
                 "Chaque dépollution rend le polluant sous forme de ressource (§2).")]
        [SerializeField] private float _hydroPerWaterPollution = 0.03f;
        [Tooltip("Eau puisée par seconde et par pompe, au rendement maximal.")]
        [SerializeField] private float _eauParPompe = 2f;
        [Tooltip("Eau consommée par unité d'aridité résorbée.")]
        [SerializeField] private float _eauPerAridity = 0.05f;

        [Header("Rendu")]
        [SerializeField] private Mesh _machineMesh;
        [SerializeField] private Material _depollueurMaterial;
        [SerializeField] private Material _epurateurMaterial;
        [SerializeField] private Material _pompeMaterial;
        [SerializeField] private Material _irrigateurMaterial;
        [Tooltip("Matériau non éclairé qui reçoit la texture de la carte de pollution.")]
        [SerializeField] private Material _mapMaterial;
        [Tooltip("Dalle sombre des bases indestructibles.")]
        [SerializeField] private Material _baseMaterial;

        [Header("Couleurs de la carte")]
        [SerializeField] private Color _soilPolluted = new(0.38f, 0.29f, 0.18f);
        [SerializeField] private Color _soilBare = new(0.62f, 0.56f, 0.42f);
        [SerializeField] private Color _soilLush = new(0.30f, 0.55f, 0.24f);
        [SerializeField] private Color _waterDirty = new(0.30f, 0.31f, 0.20f);
        [SerializeField] private Color _waterClean = new(0.18f, 0.45f, 0.68f);
        #endregion

        #region État

        /// <summary>
        /// Sized from the soil map and rebuilt in ResetZone only when its width no longer matches.
        /// </summary>
        private Texture2D _mapTexture;
        private Material _mapInstance;
        private readonly List<Matrix4x4> _ringMatrices = new();
        /// <summary>
        /// Row-major buffer, index z × Width + x, written in full by each RefreshMap.
        /// </summary>
        private Color32[] _mapPixels;
        private Mesh _quad;
        private Mesh _ring;
        /// <summary>
        /// Counts unscaled time, so the map refresh rate does not follow the speed button.
        /// </summary>
        private float _mapTimer;

        /// <summary>
        /// Position is stored with Y forced to 0 by PlaceMachine, so distance checks and drawing
        /// work on the ground plane.
        /// </summary>
        private struct Machine
        {
            public MachineType Type;
            public Vector3 Position;
        }

        /// <summary>
        /// The numeric values are the loop indices that the render methods cast back from 0 to
        /// MachineTypeCount − 1.
        /// </summary>
        private enum MachineType
        {
            Depollueur = 0,
            Epurateur = 1,
            Pompe = 2,
            Irrigateur = 3,
        }

        /// <summary>
        /// Unordered; machines are removed by index in RemoveMachineNear and counted by type in
        /// StillNeeded.
        /// </summary>
        private readonly List<Machine> _machines = new();
        private readonly List<Matrix4x4> _matrices = new();
        /// <summary>
        /// One entry per dismantled machine, cleared only by ResetZone; it drives IsOnBase, the
        /// base slabs and the panel count.
        /// </summary>
        private readonly List<Vector3> _bases = new();
        private readonly List<Matrix4x4> _baseMatrices = new();
        /// <summary>
        /// Set by ReadPlacement and read by DrawRings later in the same frame, to draw the ghost
        /// ring.
        /// </summary>
        private Vector3 _previewPoint;
        private bool _previewValid;
        private ZoneEconomy _economy;
        private PollutionMap _soil;
        private PollutionMap _water;
        private PollutionMap _arid;
        /// <summary>
        /// The sum of every sealed disc's area, shown to the player as ground lost.
        /// </summary>
        private float _sterileArea;
        /// <summary>
        /// Each collector adds one robot to the zone's fleet, on top of the initial robot.
        /// </summary>
        private int _collecteurs;
        private MachineType _selected;
        private bool _buildMode;
        private bool _removeMode;
        /// <summary>
        /// In GUI coordinates (origin at the top left), written by OnGUI and tested by
        /// ReadPlacement on the following frame.
        /// </summary>
        private Rect _panelRect;
        /// <summary>
        /// Sums the scaled delta, so it follows the ×2 and ×5 speeds and stops growing once the
        /// zone is finished.
        /// </summary>
        private float _elapsed;
        /// <summary>
        /// Stops Update only; the map, the drawing and the panel keep running after completion.
        /// </summary>
        private bool _finished;
        /// <summary>
        /// The one feedback line shown under the panel report, replaced by each action.
        /// </summary>
        private string _lastMessage = "";

        #endregion

        #region Cycle de vie

        /// <summary>
        /// BuildVisuals must come first, because ResetZone hands the new texture to _mapInstance.
        /// The event is subscribed after ResetZone, once _economy exists for OnWasteDelivered.
        /// </summary>
        private void OnEnable()
        {
            BuildVisuals();
            ResetZone();
            if (_zone != null) _zone.WasteDelivered += OnWasteDelivered;
        }

        /// <summary>
        /// Unsubscribes and destroys the generated mesh, texture and material copy; a later
        /// OnEnable builds all of them again.
        /// </summary>
        private void OnDisable()
        {
            if (_zone != null) _zone.WasteDelivered -= OnWasteDelivered;
            Destroy(_mapTexture);
            Destroy(_mapInstance);
            Destroy(_quad);
            Destroy(_ring);
        }

        private void BuildVisuals()
        {
            _quad = BuildQuad();
            // The ring is 6% of its radius thick, so once scaled by a 15 m machine radius it draws
            // a band about 0.9 m wide.
            _ring = BuildRing(0.94f, 1f, 72);
            if (_mapMaterial != null) _mapInstance = new Material(_mapMaterial);
        }

        /// <summary>
        /// Dalle unité sur le plan Y = 0, UV de 0 à 1.
        /// </summary>
        private static Mesh BuildQuad()
        {
            // Seen from above, the vertex order 0, 1, 2 runs clockwise, which Unity treats as the
            // front face, so the quad faces +Y like its normals.
            var mesh = new Mesh { name = "Carte" };
            mesh.SetVertices(new List<Vector3>
            {
                new(-0.5f, 0f, -0.5f), new(-0.5f, 0f, 0.5f),
                new(0.5f, 0f, 0.5f), new(0.5f, 0f, -0.5f),
            });
            mesh.SetUVs(0, new List<Vector2>
            {
                new(0f, 0f), new(0f, 1f), new(1f, 1f), new(1f, 0f),
            });
            mesh.SetNormals(new List<Vector3>
            {
                Vector3.up, Vector3.up, Vector3.up, Vector3.up,
            });
            // Two triangles sharing the diagonal from corner 0 to corner 2.
            mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>Anneau unité sur Y = 0, entre un rayon intérieur et un rayon extérieur.</summary>
        private static Mesh BuildRing(float inner, float outer, int segments)
        {
            var vertices = new List<Vector3>(segments * 2);
            var normals = new List<Vector3>(segments * 2);
            var triangles = new List<int>(segments * 6);
            for (int s = 0; s < segments; s++)
            {
                // Angle of the s-th spoke. With 72 segments, the spokes are 5° apart.
                float theta = s / (float)segments * Mathf.PI * 2f;
                float cos = Mathf.Cos(theta);
                float sin = Mathf.Sin(theta);
                vertices.Add(new Vector3(cos * inner, 0f, sin * inner));
                vertices.Add(new Vector3(cos * outer, 0f, sin * outer));
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                int a = s * 2;
                int b = a + 1;
                // The modulo closes the loop: at s = 71 with 72 segments, a = 142 and b = 143,
                // while c and d wrap to 0 and 1.
                int c = (a + 2) % (segments * 2);
                int d = (a + 3) % (segments * 2);
                // Each quad between two spokes is split into two triangles. Like the quad, they
                // run clockwise seen from above, so the ring faces up.
                triangles.Add(a); triangles.Add(c); triangles.Add(b);
                triangles.Add(b); triangles.Add(c); triangles.Add(d);
            }
            var mesh = new Mesh { name = "Anneau" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetTriangles(triangles, 0);
            mesh.RecalculateBounds();
            return mesh;
        }

        #endregion

        #region Partie

        /// <summary>Repart de l'état initial.</summary>
        public void ResetZone()
        {
            // A fresh economy drops all earlier stock and commitments, and takes in the current
            // recovery rate.
            _economy = new ZoneEconomy(_recoveryRate);
            _economy.Gain(ResourceKind.Metal, _startingMetal);
            _machines.Clear();
            _bases.Clear();
            _sterileArea = 0f;
            _buildMode = false;
            _removeMode = false;
            // The speed button changes the global time scale, so a restart must put it back to
            // normal.
            Time.timeScale = 1f;

            _collecteurs = 0;
            _elapsed = 0f;
            _finished = false;
            _lastMessage = "";

            // Soil and aridity start at 1 everywhere except inside the pool disc, and water starts
            // at 1 only inside that disc.
            _soil = PollutionMap.Centred(_zoneSize, _mapCellSize);
            _soil.Fill(1f);
            _soil.FillDisc(_waterCentre.x, _waterCentre.y, _waterRadius, 0f);

            _water = PollutionMap.Centred(_zoneSize, _mapCellSize);
            _water.FillDisc(_waterCentre.x, _waterCentre.y, _waterRadius, 1f);

            _arid = PollutionMap.Centred(_zoneSize, _mapCellSize);
            _arid.Fill(1f);
            _arid.FillDisc(_waterCentre.x, _waterCentre.y, _waterRadius, 0f);

            // All three maps are built with the same size and step, so the soil map's dimensions
            // size the shared texture.
            if (_mapTexture == null || _mapTexture.width != _soil.Width)
            {
                Destroy(_mapTexture);
                _mapTexture = new Texture2D(_soil.Width, _soil.Height, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp,
                };
                _mapPixels = new Color32[_soil.Width * _soil.Height];
                // The texture only needs binding to the material copy when it is newly created.
                _mapInstance?.SetTexture("_BaseMap", _mapTexture);
            }
            _mapTimer = 0f;

            // Repaints at once, so the first frame shows the reset maps instead of waiting for the
            // next timed refresh in LateUpdate.
            RefreshMap();
            // _collecteurs was just reset to 0, so the run restarts with the initial robot alone.
            _zone?.StartBenchmark(1 + _collecteurs, _zone.WasteTotal, _zone.ObstaclesEnabled);
        }

        /// <summary>
        /// Le parc de robots suit les collecteurs : le robot initial plus un par collecteur.
        /// </summary>
        private void ApplyFleet() => _zone?.SetRobotCount(1 + _collecteurs);

        private void OnWasteDelivered()
        {
            // Metal has no storage cap, so every delivery adds the full amount.
            _economy.Gain(ResourceKind.Metal, _metalPerWaste);
        }

        /// <summary>Gain d'une ressource, ramené au plafond s'il y en a un.</summary>
        private void GainCapped(ResourceKind kind, float amount, float cap)
        {
            // Adds first, then clamps. Example: with hydro at 44 and a cap of 45, a gain of 3
            // gives 47, which is cut back to 45, so the extra is lost.
            _economy.Gain(kind, amount);
            if (cap > 0f && _economy.Stock[kind] > cap)
                _economy.Stock[kind] = cap;
        }

        #endregion

        #region Simulation

        private void Update()
        {
            if (_finished) return;
            // The delta is scaled, so the ×2 and ×5 speeds scale production, cleaning and the
            // elapsed time alike.
            float delta = Time.deltaTime;
            _elapsed += delta;
            // Production runs before input and the completion check, so a map cleared this frame
            // can finish the zone in the same Update.
            RunMachines(delta);
            ReadPlacement();
            CheckCompletion();
        }

        /// <summary>
        /// Un cran de production. Les gains d'hydrocarbure et d'eau sont ramenés aux
        /// plafonds de stockage ; l'irrigateur ne travaille que s'il reste de l'eau.
        /// </summary>
        private void RunMachines(float delta)
        {
            // The per-cell amount for this frame. For example, 0.005 × 0.02 s = 0.0001.
            float stroke = _cleanRate * delta;
            for (int i = 0; i < _machines.Count; i++)
            {
                var machine = _machines[i];
                switch (machine.Type)
                {
                    case MachineType.Depollueur:
                        // Hydrocarbon is taken from the amount that CleanDisc returns, so once the
                        // disc is clean this machine yields nothing more.
                        float soilCleaned = _soil.CleanDisc(machine.Position.x, machine.Position.z, _machineRadius, stroke);
                        GainCapped(ResourceKind.Hydrocarbure, soilCleaned * _hydroPerPollution, _hydroCap);
                        break;
                    case MachineType.Epurateur:
                        float waterCleaned = _water.CleanDisc(machine.Position.x, machine.Position.z, _machineRadius, stroke);
                        GainCapped(ResourceKind.Hydrocarbure, waterCleaned * _hydroPerWaterPollution, _hydroCap);
                        break;
                    case MachineType.Pompe:
                        // Example: 2 units/s × 0.5 clean fraction × 0.1 s = 0.1 water, then
                        // clamped to _eauCap.
                        GainCapped(ResourceKind.Eau, _eauParPompe * _water.CleanFraction * delta, _eauCap);
                        break;
                    case MachineType.Irrigateur:
                        float available = _economy.Stock[ResourceKind.Eau];
                        // With no water in stock, the irrigator skips CleanDisc altogether, so
                        // aridity stays put.
                        if (available <= 0f) break;
                        // The Max guard stops a zero water rate from dividing by zero.
                        float possible = available / Mathf.Max(0.0001f, _eauPerAridity);
                        float regreened = Mathf.Min(stroke, possible);
                        float reclaimed = _arid.CleanDisc(
                            machine.Position.x, machine.Position.z, _machineRadius, regreened);
                        // Only the water the cleaned amount accounts for is charged, floored at
                        // zero. Example: 0.02 cleaned × 0.05 costs 0.001 water.
                        _economy.Stock[ResourceKind.Eau] = Mathf.Max(0f, available - reclaimed * _eauPerAridity);
                        break;
                }
            }
        }

        /// <summary>
        /// The default branch covers Irrigateur, so every type has a cost.
        /// </summary>
        private ResourceAmounts CostOf(MachineType type) => type switch
        {
            MachineType.Depollueur => new ResourceAmounts((ResourceKind.Metal, _depollueurMetal)),
            MachineType.Epurateur => new ResourceAmounts(
                (ResourceKind.Metal, _epurateurMetal), (ResourceKind.Hydrocarbure, _epurateurHydro)),
            MachineType.Pompe => new ResourceAmounts((ResourceKind.Metal, _pompeMetal)),
            _ => new ResourceAmounts((ResourceKind.Metal, _irrigateurMetal)),
        };

        /// <summary>
        /// Builds a new cost on every read, so edits to _collecteurMetal apply at once.
        /// </summary>
        private ResourceAmounts CollecteurCost => new((ResourceKind.Metal, _collecteurMetal));

        /// <summary>Achat et recyclage d'un collecteur, remboursés comme une machine.</summary>
        private void BuyCollecteur()
        {
            // If the build fails, the count and the fleet stay unchanged.
            if (!_economy.TryBuild(CollecteurCost))
            {
                _lastMessage = "Pas assez de métal pour un collecteur.";
                return;
            }
            _collecteurs++;
            ApplyFleet();
            _lastMessage = $"Collecteur construit ({_collecteurs}).";
        }

        private void RecycleCollecteur()
        {
            // Guards the count so it cannot go negative.
            if (_collecteurs <= 0) return;
            // Refunds against the current collector cost, at the economy's recovery rate.
            _economy.Dismantle(CollecteurCost);
            _collecteurs--;
            ApplyFleet();
            _lastMessage = $"Collecteur recyclé ({_recoveryRate:P0} rendus).";
        }

        /// <summary>
        /// Coule une base à l'emplacement d'une machine démontée : bloc indestructible,
        /// sol perdu à jamais. C'est ce qui borne l'optimisation par couverture totale (§15).
        /// </summary>
        private void SealBase(Vector3 position)
        {
            // Recorded first, so IsOnBase blocks this spot from now on.
            _bases.Add(position);
            // Strength 1 matches the full value ResetZone gives each cell, so the disc is cleared
            // in all three maps. A base therefore also counts toward completion.
            _soil.CleanDisc(position.x, position.z, _baseRadius, 1f);
            _arid.CleanDisc(position.x, position.z, _baseRadius, 1f);
            _water.CleanDisc(position.x, position.z, _baseRadius, 1f);
            // Added in full for every base, for example π × 2 × 2 ≈ 12.6 m².
            _sterileArea += Mathf.PI * _baseRadius * _baseRadius;
            // Repaints at once, so the hole shows without waiting for the timer.
            RefreshMap();
        }

        /// <summary>Vrai si la position tombe sur une base déjà coulée (indestructible).</summary>
        private bool IsOnBase(Vector3 position)
        {
            // Compares squared distances to avoid a square root. With a radius of 2, anything
            // within 2 m of a base centre is refused.
            float reach = _baseRadius * _baseRadius;
            foreach (var sealedAt in _bases)
            {
                float dx = position.x - sealedAt.x;
                float dz = position.z - sealedAt.z;
                if (dx * dx + dz * dz <= reach) return true;
            }
            return false;
        }

        /// <summary>
        /// Règles de pose : jamais sur une base ; épurateur et pompe à portée de l'eau,
        /// la pompe sur la berge ; les autres machines hors de l'eau.
        /// </summary>
        private bool IsPlacementValid(MachineType type, Vector3 position, out string reason)
        {
            reason = "";
            if (IsOnBase(position))
            {
                reason = "Une base indestructible occupe déjà ce sol.";
                return false;
            }

            // _waterCentre.y holds the world Z coordinate.
            float fromWaterX = position.x - _waterCentre.x;
            float fromWaterZ = position.z - _waterCentre.y;
            bool inWater = fromWaterX * fromWaterX + fromWaterZ * fromWaterZ <= _waterRadius * _waterRadius;

            if (type == MachineType.Epurateur || type == MachineType.Pompe)
            {
                // With the defaults, the limit is 25 + 15 = 40 m from the pool centre.
                float limit = _waterRadius + _machineRadius;
                if (fromWaterX * fromWaterX + fromWaterZ * fromWaterZ > limit * limit)
                {
                    reason = type == MachineType.Pompe
                        ? "Une pompe doit être au bord de l'eau." : "Un épurateur doit atteindre l'eau.";
                    return false;
                }
                // This leaves pumps a ring from 25 m to 40 m around the centre, while epurateurs
                // may also stand in the water.
                if (inWater && type == MachineType.Pompe)
                {
                    reason = "Une pompe se pose sur la berge, pas dans l'eau.";
                    return false;
                }
                return true;
            }
            // Depollueurs and irrigators go anywhere on dry ground outside the bases.
            if (inWater)
            {
                reason = $"Un {type} ne se pose pas dans l'eau.";
                return false;
            }
            return true;
        }

        private void PlaceMachine(Vector3 position)
        {
            // Validity is checked before paying, so a refused spot costs nothing.
            if (!IsPlacementValid(_selected, position, out string reason))
            {
                _lastMessage = reason;
                return;
            }
            var cost = CostOf(_selected);
            if (!_economy.TryBuild(cost))
            {
                _lastMessage = $"Pas les moyens : {_selected} coûte {cost}.";
                return;
            }
            // Y is flattened, so a machine sits on the ground plane wherever the ray hit.
            _machines.Add(new Machine { Type = _selected, Position = new Vector3(position.x, 0f, position.z) });
            _lastMessage = $"{_selected} posé.";
        }

        /// <summary>
        /// En mode pose ou démontage, le clic ne donne plus d'ordre au robot et sert à
        /// poser ou démonter ; sur le panneau, il n'en donne dans aucun mode. Garde de
        /// glissement : au-delà de 14 px relevés par le rig, le geste est un panoramique, pas un clic.
        /// </summary>
        private void ReadPlacement()
        {
            var pointer = Pointer.current;
            Vector2 screen = pointer != null ? pointer.position.ReadValue() : Vector2.zero;
            // Screen input has its origin at the bottom, while _panelRect uses GUI coordinates
            // with the origin at the top, so Y is flipped before the test.
            bool onPanel = _panelRect.Contains(new Vector2(screen.x, Screen.height - screen.y));
            // Set before any early return, so when both modes are off and the pointer leaves the
            // panel, robot orders come back on that same frame.
            if (_zone != null) _zone.SuppressPointerOrders = _buildMode || _removeMode || onPanel;
            _previewValid = false;

            if (_camera == null || (!_buildMode && !_removeMode)) return;
            if (pointer == null) return;

            // A mouse always previews while hovering; a touch screen only previews while a finger
            // is down.
            bool pointing = Mouse.current != null || pointer.press.isPressed;
            if (!onPanel && pointing && TryGroundPoint(screen, out var point))
            {
                _previewPoint = point;
                _previewValid = true;
            }

            // Placing happens on release, so a press that turns into a pan can still be cancelled
            // by the drag check below.
            if (!pointer.press.wasReleasedThisFrame || onPanel) return;
            // Past 14 pixels of camera drag, the release ends a pan and nothing is placed.
            if (_rig != null && _rig.DragPixels > 14f) return;
            if (!TryGroundPoint(screen, out var released)) return;

            if (_removeMode) RemoveMachineNear(released);
            else PlaceMachine(released);
        }

        private bool TryGroundPoint(Vector2 screen, out Vector3 point)
        {
            point = default;
            Ray ray = _camera.ScreenPointToRay(screen);
            if (Mathf.Abs(ray.direction.y) < 1e-5f) return false;
            // Intersects the ray with the plane Y = 0. For example, origin.y = 50 and direction.y
            // = −0.5 give a travel of 100.
            float travel = -ray.origin.y / ray.direction.y;
            // A negative travel means the plane lies behind the camera.
            if (travel < 0f) return false;
            point = ray.origin + ray.direction * travel;
            return true;
        }

        private void RemoveMachineNear(Vector3 point)
        {
            int nearest = -1;
            // A quarter of r² means a pick within r / 2 of a machine, 7.5 m with a 15 m radius.
            float reach = _machineRadius * _machineRadius * 0.25f;
            var picked = new Vector3(point.x, 0f, point.z);
            for (int i = 0; i < _machines.Count; i++)
            {
                float gap = (_machines[i].Position - picked).sqrMagnitude;
                // The reach shrinks to each closer hit, so the nearest machine inside the pick
                // distance wins.
                if (gap < reach)
                {
                    reach = gap;
                    nearest = i;
                }
            }
            if (nearest < 0)
            {
                _lastMessage = "Aucune machine à cet endroit.";
                return;
            }
            var machine = _machines[nearest];
            // The order is refund, remove, then seal at the machine's position, so the base takes
            // the spot the machine held.
            _economy.Dismantle(CostOf(machine.Type));
            _machines.RemoveAt(nearest);
            SealBase(machine.Position);
            _lastMessage = $"{machine.Type} démonté, {_recoveryRate:P0} rendus.\n" +
                           $"Base coulée : {_sterileArea:F0} m² perdus au total.";
        }

        /// <summary>
        /// Estimation de ce qui reste à bâtir pour finir la zone, d'après la pollution
        /// restante et les machines déjà posées (§14).
        /// </summary>
        private ResourceAmounts StillNeeded()
        {
            // Une machine traite ce qui tombe dans son rayon : sa gamme, pas une cellule de plus.
            float cellsPerMachine = Mathf.PI * _machineRadius * _machineRadius
                                    / (_mapCellSize * _mapCellSize);
            var needed = new ResourceAmounts();
            // With radius 15 and cells of 2, one machine covers π × 225 / 4 ≈ 176.7 cells.
            AddNeed(needed, _soil.Total, cellsPerMachine, MachineType.Depollueur);
            AddNeed(needed, _water.Total, cellsPerMachine, MachineType.Epurateur);
            AddNeed(needed, _arid.Total, cellsPerMachine, MachineType.Irrigateur);
            // Irrigators need water, so while aridity remains one pump is added to the estimate,
            // but only when none exists yet.
            if (_arid.Total > 0.5f)
            {
                int existing = 0;
                foreach (var machine in _machines)
                    if (machine.Type == MachineType.Pompe) existing++;
                if (existing == 0) needed.Add(CostOf(MachineType.Pompe));
            }
            return needed;
        }

        private void AddNeed(ResourceAmounts into, float remaining, float cellsPerMachine, MachineType type)
        {
            // Below 0.5, the map is treated as finished, the same threshold CheckCompletion uses.
            if (remaining <= 0.5f) return;
            int present = 0;
            foreach (var machine in _machines)
                if (machine.Type == type) present++;
            // Keeps a 35% margin. Example: 500 / 176.7 × 1.35 ≈ 3.82, which rounds up to 4
            // machines; with 1 present, it adds the cost of 3.
            int wanted = Mathf.CeilToInt(remaining / cellsPerMachine * 1.35f);
            int missing = Mathf.Max(0, wanted - present);
            if (missing == 0) return;
            into.Add(CostOf(type).Scaled(missing));
        }

        /// <summary>
        /// Fini quand tous les déchets sont rapportés et que le sol, l'eau et l'aridité
        /// sont résorbés (§1).
        /// </summary>
        private void CheckCompletion()
        {
            // Waits until the zone has no waste left and no run active. It returns when there is
            // no zone at all.
            if (_zone == null || _zone.WasteRemaining > 0 || _zone.RunActive) return;
            // Each map must fall to 0.5 or below before the zone counts as restored.
            if (_soil.Total > 0.5f || _water.Total > 0.5f || _arid.Total > 0.5f) return;
            _finished = true;
            _lastMessage = $"ZONE RESTAURÉE en {_elapsed:F0} s";
        }

        /// <summary>
        /// Brun si le sol est souillé, ocre s'il est nu, vert s'il est irrigué :
        /// la même carte raconte la pollution et son verdissement. Dans la mare,
        /// la couleur suit la pollution de l'eau.
        /// </summary>
        private void RefreshMap()
        {
            // Nothing to paint before ResetZone has created the texture and the buffer.
            if (_mapTexture == null || _mapPixels == null) return;
            float reach = _waterRadius * _waterRadius;
            for (int z = 0; z < _soil.Height; z++)
            {
                for (int x = 0; x < _soil.Width; x++)
                {
                    // Samples the world position at the cell centre, hence the half-cell offset.
                    double wx = _soil.MinX + (x + 0.5) * _soil.CellSize;
                    double wz = _soil.MinZ + (z + 0.5) * _soil.CellSize;
                    double fromWaterX = wx - _waterCentre.x;
                    double fromWaterZ = wz - _waterCentre.y;
                    Color view;
                    // The pool is tested by distance, so a base sealed inside it still shows the
                    // water colour there, not soil.
                    if (fromWaterX * fromWaterX + fromWaterZ * fromWaterZ <= reach)
                    {
                        // Lerp goes from the clean colour at 0 to the dirty colour at 1 of the
                        // cell's water pollution.
                        view = Color.Lerp(_waterClean, _waterDirty, _water[x, z]);
                    }
                    else
                    {
                        view = Color.Lerp(_soilBare, _soilPolluted, _soil[x, z]);
                        // Ce qui verdit : terre qui n'est plus polluée ET plus aride.
                        float alive = (1f - _soil[x, z]) * (1f - _arid[x, z]);
                        // Example: soil at 0.2 and aridity at 0.5 give 0.8 × 0.5 = 0.4 of the way
                        // toward green.
                        view = Color.Lerp(view, _soilLush, alive);
                    }
                    // Row z of the map becomes row z of the texture, which the quad's UVs lay
                    // along world Z.
                    _mapPixels[z * _soil.Width + x] = view;
                }
            }
            _mapTexture.SetPixels32(_mapPixels);
            // Uploads the buffer to the GPU; false skips mipmap generation, since the texture was
            // created without mipmaps.
            _mapTexture.Apply(false);
        }
        #endregion

        #region Rendu

        /// <summary>
        /// The bounds are 1.5 times the zone size and 20 m tall, shared by every draw so that none
        /// is culled at the edges.
        /// </summary>
        private void LateUpdate()
        {
            // Le cadre englobe la carte et les machines, avec de la marge en hauteur.
            var bounds = new Bounds(Vector3.zero, new Vector3(_zoneSize * 1.5f, 20f, _zoneSize * 1.5f));

            _mapTimer += Time.unscaledDeltaTime;
            // Four map refreshes per second of real time, whatever the game speed.
            if (_mapTimer >= 0.25f)
            {
                _mapTimer = 0f;
                RefreshMap();
            }

            if (_mapInstance != null && _quad != null)
            {
                var mapParams = new RenderParams(_mapInstance)
                {
                    worldBounds = bounds,
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                // The unit quad is stretched to the zone size. The draw heights rise in steps (map
                // 0.03, rings 0.08, preview ring 0.1, bases 0.12) so the layers do not fight over
                // depth.
                Graphics.RenderMesh(
                    in mapParams, _quad, 0,
                    Matrix4x4.TRS(new Vector3(0f, 0.03f, 0f), Quaternion.identity,
                        new Vector3(_zoneSize, 1f, _zoneSize)));
            }

            // Rings and bases are drawn before the early return below, so they still appear when
            // no machines exist.
            DrawRings(bounds);
            DrawBases(bounds);

            // Un lot par espèce : le matériau est unique, l'instanciation aussi.
            if (_machineMesh == null || _machines.Count == 0) return;

            // One instanced draw per type, each with that type's material.
            for (int type = 0; type < MachineTypeCount; type++)
            {
                _matrices.Clear();
                foreach (var machine in _machines)
                {
                    // Machines are raised 1.5 m, half of their 3 m scale.
                    if ((int)machine.Type != type) continue;
                    // 3 m pour rester distinguable sur la carte sans tacher le sol.
                    _matrices.Add(Matrix4x4.TRS(
                        machine.Position + Vector3.up * 1.5f,
                        Quaternion.identity,
                        new Vector3(3f, 3f, 3f)));
                }
                // Types with no machine skip their draw call.
                if (_matrices.Count == 0) continue;
                var material = MaterialFor((MachineType)type);
                if (material == null) continue;
                var renderParams = new RenderParams(material)
                {
                    worldBounds = bounds,
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                // ToArray copies the matrix list into a new array for every batch drawn.
                Graphics.RenderMeshInstanced(in renderParams, _machineMesh, 0, _matrices.ToArray(), _matrices.Count);
            }
        }

        /// <summary>
        /// La portée de chaque machine, vue du dessus : elle se voit avant le clic.
        /// </summary>
        private void DrawRings(Bounds bounds)
        {
            // All rings share the one ring mesh, tinted by each type's material.
            if (_ring == null) return;
            for (int type = 0; type < MachineTypeCount; type++)
            {
                var material = MaterialFor((MachineType)type);
                if (material == null) continue;

                _ringMatrices.Clear();
                foreach (var machine in _machines)
                {
                    if ((int)machine.Type != type) continue;
                    _ringMatrices.Add(Matrix4x4.TRS(
                        machine.Position + Vector3.up * 0.08f,
                        Quaternion.identity,
                        new Vector3(_machineRadius, 1f, _machineRadius)));
                }

                // La machine sur le curseur, pour juger la pose avant le geste.
                if (_previewValid && _buildMode && (int)_selected == type)
                {
                    // The ghost ring follows the cursor for the armed type even where placement
                    // would be refused; the click reports the reason.
                    _ringMatrices.Add(Matrix4x4.TRS(
                        new Vector3(_previewPoint.x, 0.1f, _previewPoint.z),
                        Quaternion.identity,
                        new Vector3(_machineRadius, 1f, _machineRadius)));
                }

                // Skips the draw when this type has neither machines nor a preview ring.
                if (_ringMatrices.Count == 0) continue;
                var renderParams = new RenderParams(material)
                {
                    worldBounds = bounds,
                    shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                    receiveShadows = false,
                };
                Graphics.RenderMeshInstanced(
                    in renderParams, _ring, 0, _ringMatrices.ToArray(), _ringMatrices.Count);
            }
        }

        /// <summary>
        /// Les bases coulées restent visibles : une dalle par base.
        /// </summary>
        private void DrawBases(Bounds bounds)
        {
            // Bases reuse the machine mesh, so they are not drawn when it is missing.
            if (_baseMaterial == null || _machineMesh == null || _bases.Count == 0) return;
            _baseMatrices.Clear();
            // The slab is as wide as the sealed disc, for example 4 m for a 2 m radius, and 0.25 m
            // tall.
            float footprint = _baseRadius * 2f;
            foreach (var position in _bases)
            {
                _baseMatrices.Add(Matrix4x4.TRS(
                    new Vector3(position.x, 0.12f, position.z),
                    Quaternion.identity,
                    new Vector3(footprint, 0.25f, footprint)));
            }
            var renderParams = new RenderParams(_baseMaterial)
            {
                worldBounds = bounds,
                shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off,
                receiveShadows = false,
            };
            Graphics.RenderMeshInstanced(in renderParams, _machineMesh, 0, _baseMatrices.ToArray(), _baseMatrices.Count);
        }

        /// <summary>
        /// Same default as CostOf: any value other than the first three maps to the irrigator.
        /// </summary>
        private Material MaterialFor(MachineType type) => type switch
        {
            MachineType.Depollueur => _depollueurMaterial,
            MachineType.Epurateur => _epurateurMaterial,
            MachineType.Pompe => _pompeMaterial,
            _ => _irrigateurMaterial,
        };
        #endregion

        #region Interface

        /// <summary>
        /// Unity calls OnGUI for several events per frame, so the styles, the estimate and the
        /// forecast are rebuilt on each call.
        /// </summary>
        private void OnGUI()
        {
            var style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.023f),
                normal = { textColor = Color.white },
            };
            var button = new GUIStyle(GUI.skin.button)
            {
                fontSize = Mathf.RoundToInt(Screen.height * 0.022f),
            };

            // The panel takes 30% of the screen width, with a 320 px minimum.
            float panelWidth = Mathf.Max(Screen.width * 0.30f, 320f);
            float x = Screen.width - panelWidth - 12f;
            float y = Screen.height * 0.14f;

            // Panneau ancré au bord droit de l'écran.
            _panelRect = new Rect(x - 12f, y - 12f, panelWidth + 24f, Screen.height - y);
            // The tint darkens the white texture into a translucent backdrop; it is set back to
            // white right after.
            GUI.color = new Color(0.04f, 0.05f, 0.07f, 0.82f);
            GUI.DrawTexture(_panelRect, Texture2D.whiteTexture);
            GUI.color = Color.white;

            // Expected income is the waste still in the zone times the metal per unit, or zero
            // without a zone.
            float wasteMetal = (_zone?.WasteRemaining ?? 0) * _metalPerWaste;
            var needed = StillNeeded();
            var income = new ResourceAmounts((ResourceKind.Metal, wasteMetal));
            // Forecast compares what remains to be built with stock plus expected income; any
            // shortage means the zone can no longer be finished.
            var shortages = _economy.Forecast(needed, income);

            string report =
                $"MÉTAL {_economy.Stock[ResourceKind.Metal]:F0}   " +
                $"HYDRO {_economy.Stock[ResourceKind.Hydrocarbure]:F0}/{_hydroCap:F0}   " +
                $"EAU {_economy.Stock[ResourceKind.Eau]:F0}/{_eauCap:F0}\n" +
                $"Immobilisé : {_economy.Committed}\n" +

                $"Sols {_soil.CleanFraction:P0}   Eaux {_water.CleanFraction:P0}   " +
                $"Aridité {_arid.CleanFraction:P0}\n" +
                $"Robot initial + {_collecteurs} collecteurs   Machines {_machines.Count}" +
                (_bases.Count > 0
                    ? $"\nBases coulées : {_bases.Count}   sol perdu à jamais : {_sterileArea:F0} m²"
                    : "") + "\n" +
                $"Reste à bâtir : {needed}\n" +
                (_buildMode ? $"POSE ARMÉE — {_selected}, touchez le sol\n" :
                 _removeMode ? "DÉMONTAGE ARMÉ — touchez une machine\n" : "");
            // Only the first shortage is shown.
            report += shortages.Count == 0
                ? "Zone encore achevable."
                : $"IMPASSE — {shortages[0]}\nRecycler des collecteurs ou recommencer.";
            // Once finished, the completion message is put on top; otherwise the last action's
            // message trails the report.
            if (_finished) report = _lastMessage + "\n" + report;
            else if (!string.IsNullOrEmpty(_lastMessage)) report += "\n" + _lastMessage;

            GUI.Label(new Rect(x, y, panelWidth, Screen.height * 0.5f), report, style);

            // At 1080 px tall, a button is max(113.4, 110) = 113.4 px high.
            float buttonHeight = Mathf.Max(Screen.height * 0.105f, 110f);
            float space = 8f;
            float column = (panelWidth - space) * 0.5f;
            // Four rows stacked up from the bottom edge. At 1080 px: 1080 − 121.4 × 4 − 8 = 586.4
            // px.
            float top = Screen.height - (buttonHeight + space) * 4f - space;

            MachineButton(new Rect(x, top, column, buttonHeight), MachineType.Depollueur, "Dépollueur", button);
            MachineButton(new Rect(x + column + space, top, column, buttonHeight), MachineType.Epurateur, "Épurateur", button);
            top += buttonHeight + space;
            MachineButton(new Rect(x, top, column, buttonHeight), MachineType.Pompe, "Pompe", button);
            MachineButton(new Rect(x + column + space, top, column, buttonHeight), MachineType.Irrigateur, "Irrigateur", button);
            top += buttonHeight + space;

            // The buy button greys out when metal falls short, and recycling needs at least one
            // collector.
            GUI.enabled = _economy.CanAfford(CollecteurCost);
            if (GUI.Button(new Rect(x, top, column, buttonHeight),
                    $"+ Collecteur\n{_collecteurMetal:F0} M", button)) BuyCollecteur();
            GUI.enabled = _collecteurs > 0;
            if (GUI.Button(new Rect(x + column + space, top, column, buttonHeight),
                    "− Collecteur\nrecycler", button)) RecycleCollecteur();
            GUI.enabled = true;
            top += buttonHeight + space;

            GUI.color = _removeMode ? new Color(1f, 0.6f, 0.5f) : Color.white;
            if (GUI.Button(new Rect(x, top, column, buttonHeight),
                    _removeMode ? "DÉMONTER" : "Démonter", button))
            {
                // The two modes exclude each other, so turning on dismantling disarms placement.
                _removeMode = !_removeMode;
                if (_removeMode) _buildMode = false;
            }
            GUI.color = Color.white;

            float speed = Time.timeScale;
            // The thresholds read the float scale loosely. Each press cycles the speed from ×1 to
            // ×2, to ×5, then back to ×1.
            string speedLabel = speed >= 4.5f ? "vitesse ×5" : speed >= 1.5f ? "vitesse ×2" : "vitesse ×1";
            if (GUI.Button(new Rect(x + column + space, top, column, buttonHeight), speedLabel, button))
                Time.timeScale = speed >= 4.5f ? 1f : speed >= 1.5f ? 5f : 2f;

            // The reset button sits just above the report's top edge, aligned to the panel's right
            // side.
            if (GUI.Button(new Rect(x + panelWidth - column * 0.6f, y - buttonHeight * 0.42f,
                    column * 0.6f, buttonHeight * 0.38f), "Réinit.", button))
                ResetZone();
        }

        private void MachineButton(Rect rect, MachineType type, string name, GUIStyle style)
        {
            var cost = CostOf(type);
            bool armed = _buildMode && _selected == type;
            bool affordable = _economy.CanAfford(cost);
            GUI.color = armed ? new Color(0.5f, 1f, 0.6f) : Color.white;
            // An armed button stays clickable even when unaffordable, so the player can disarm it.
            GUI.enabled = affordable || armed;
            if (GUI.Button(rect, $"{name}\n{cost}", style))
            {
                // A second click on the armed type turns placement off; a click on another type
                // switches to it and clears dismantle mode.
                if (armed) _buildMode = false;
                else
                {
                    _selected = type;
                    _buildMode = true;
                    _removeMode = false;
                }
            }
            GUI.enabled = true;
            GUI.color = Color.white;
        }

        #endregion
    }
}
