using System;
using LANDANIX.Core.Geometry;
using UnityEngine;

namespace LANDANIX.Sandbox
{
    /// <summary>
    /// Planete du bac a sable : construit la grille de Goldberg a l'activation et garde,
    /// pour chaque tuile, les sommets de son mesh afin de pouvoir la colorier seule.
    /// </summary>
    [ExecuteAlways]
    [RequireComponent(typeof(MeshFilter), typeof(MeshRenderer))]
    public sealed class SandboxPlanet : MonoBehaviour
    {
        [Header("Grille")]
        [Tooltip("Frequence de subdivision. 4 donne les 162 tuiles du jeu.")]
        [SerializeField, Range(1, 12)] private int _frequency = 4;
        [SerializeField] private float _radius = 10f;

        [Header("Rendu")]
        [Tooltip("Subdivision de chaque tuile pour lisser la sphere. 1 = facettes, 4 = lisse.")]
        [SerializeField, Range(1, 6)] private int _smoothing = 4;

        [Header("Couleurs des tuiles")]
        [SerializeField] private Color _cleanColor = new Color(0.35f, 0.55f, 0.3f);
        [SerializeField] private Color _pollutedColor = new Color(0.42f, 0.36f, 0.28f);
        [SerializeField] private Color _pentagonTint = new Color(0.55f, 0.35f, 0.42f);

        private PlanetMeshBuilder.Result _built;
        private Color32[] _vertexColors;
        private Color32[] _baseTileColors;

        private int _builtFrequency = -1;
        private float _builtRadius = -1f;
        private int _builtSmoothing = -1;
        private bool _rebuildQueued;

        public SphereGrid Grid { get; private set; }
        public float Radius => _radius;
        public int TileCount => Grid?.Tiles.Length ?? 0;

        private void OnEnable()
        {
            RebuildIfNeeded();
        }

        private void OnDisable()
        {
            ReleaseMesh();
        }

        private void OnValidate()
        {
            if (!isActiveAndEnabled || _rebuildQueued)
                return;
            _rebuildQueued = true;

#if UNITY_EDITOR
            // Reconstruction différée : détruire un mesh ou changer le filtre n'est pas permis pendant la validation.
            UnityEditor.EditorApplication.delayCall += () =>
            {
                _rebuildQueued = false;
                if (this != null && isActiveAndEnabled)
                    RebuildIfNeeded();
            };
#endif
        }

        public void RebuildIfNeeded()
        {
            if (_built != null &&
                _builtFrequency == _frequency &&
                Mathf.Approximately(_builtRadius, _radius) &&
                _builtSmoothing == _smoothing &&
                GetComponent<MeshFilter>().sharedMesh == _built.Mesh)
            {
                return;
            }

            Rebuild();
        }

        [ContextMenu("Reconstruire")]
        public void Rebuild()
        {
            ReleaseMesh();

            Grid = GoldbergBuilder.Build(_frequency);
            _built = PlanetMeshBuilder.Build(Grid, _radius, _smoothing);

            GetComponent<MeshFilter>().sharedMesh = _built.Mesh;

            _vertexColors = new Color32[_built.Mesh.vertexCount];
            _baseTileColors = new Color32[Grid.Tiles.Length];

            // Etat de pollution simule : une valeur aleatoire reproductible par tuile.
            var random = new System.Random(20260824);
            for (int i = 0; i < Grid.Tiles.Length; i++)
            {
                float pollution = (float)random.NextDouble();
                var color = Color.Lerp(_cleanColor, _pollutedColor, pollution);

                // Les pentagones recoivent une teinte a part.
                if (Grid.Tiles[i].IsPentagon)
                    color = Color.Lerp(color, _pentagonTint, 0.65f);

                _baseTileColors[i] = color;
                WriteTileColor(i, color);
            }

            _built.Mesh.SetColors(_vertexColors);

            _builtFrequency = _frequency;
            _builtRadius = _radius;
            _builtSmoothing = _smoothing;
        }

        /// <summary>Colorie une seule tuile en touchant uniquement les sommets qui lui appartiennent.</summary>
        public void SetTileColor(int tile, Color color)
        {
            if (_built == null || _baseTileColors == null)
                return;
            if (tile < 0 || tile >= _baseTileColors.Length)
                return;

            WriteTileColor(tile, color);
            _built.Mesh.SetColors(_vertexColors);
        }

        public void ResetTileColor(int tile)
        {
            if (_built == null || _baseTileColors == null)
                return;
            if (tile < 0 || tile >= _baseTileColors.Length)
                return;

            WriteTileColor(tile, _baseTileColors[tile]);
            _built.Mesh.SetColors(_vertexColors);
        }

        public Color BaseTileColor(int tile) => _baseTileColors[tile];

        private void WriteTileColor(int tile, Color color)
        {
            int start = _built.VertexStart[tile];
            int count = _built.VertexCount[tile];
            var value = (Color32)color;
            for (int v = start; v < start + count; v++)
                _vertexColors[v] = value;
        }

        private void ReleaseMesh()
        {
            if (_built == null)
                return;

            var filter = GetComponent<MeshFilter>();
            if (filter != null && filter.sharedMesh == _built.Mesh)
                filter.sharedMesh = null;

            if (Application.isPlaying)
                Destroy(_built.Mesh);
            else
                DestroyImmediate(_built.Mesh);

            _built = null;
            _builtFrequency = -1;
            _builtRadius = -1f;
            _builtSmoothing = -1;
        }
    }
}
