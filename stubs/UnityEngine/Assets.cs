// Doublure du moteur Unity (stand-in) : meshes, textures et matériaux gardent ce que les
// scripts y mettent ; Graphics ne dessine rien (aucun moteur de rendu n'est refait) et
// note chaque appel de l'image, pour que l'hôte puisse le montrer.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }

    public enum FilterMode { Point, Bilinear }

    public enum TextureWrapMode { Repeat, Clamp }

    public sealed class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; private set; } = new Vector3[0];
        public Vector3[] normals { get; private set; } = new Vector3[0];
        public Vector2[] uv { get; private set; } = new Vector2[0];
        public Color32[] colors32 { get; private set; } = new Color32[0];
        public int[] triangles { get; private set; } = new int[0];
        public Bounds bounds { get; private set; }
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> values) { vertices = values.ToArray(); }
        public void SetNormals(List<Vector3> values) { normals = values.ToArray(); }
        /// <summary>
        /// The channel argument is ignored and every call overwrites uv, unlike Unity, where
        /// channels above 0 fill separate UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> values) { uv = values.ToArray(); }
        public void SetColors(List<Color32> values) { colors32 = values.ToArray(); }
        public void SetColors(Color32[] values) { colors32 = (Color32[])values.Clone(); }
        /// <summary>
        /// The submesh index is ignored and each call replaces the whole list, unlike Unity, which
        /// keeps one triangle list per submesh.
        /// </summary>
        public void SetTriangles(List<int> values, int submesh) { triangles = values.ToArray(); }
        public void SetTriangles(int[] values, int submesh) { triangles = (int[])values.Clone(); }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (var v in vertices)
            {
                min = new Vector3(Mathf.Min(min.x, v.x), Mathf.Min(min.y, v.y), Mathf.Min(min.z, v.z));
                max = new Vector3(Mathf.Max(max.x, v.x), Mathf.Max(max.y, v.y), Mathf.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        /// <summary>
        /// Format and mipChain are ignored, unlike Unity, which uses them for storage and mip
        /// levels.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }

        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public static Texture2D whiteTexture
        {
            get
            {
                if (_white != null) return _white;
                _white = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "Blanc" };
                for (int i = 0; i < 16; i++) _white._pixels[i] = new Color32(255, 255, 255, 255);
                return _white;
            }
        }

        public void SetPixels32(Color32[] colors) { _pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        // Le transfert vers le GPU n'existe pas ici.
        public void Apply(bool updateMipmaps) { }
    }

    public sealed class Material : Object
    {
        private readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

        /// <summary>Matériau vide nommé : ce que l'hôte pose à la place de l'art manquant.</summary>
        public Material(string name) { this.name = name; }

        public Material(Material source)
        {
            name = source.name;
            foreach (var pair in source._textures) _textures[pair.Key] = pair.Value;
        }

        public void SetTexture(string property, Texture texture) { _textures[property] = texture; }
        public Texture GetTexture(string property) => _textures.TryGetValue(property, out var texture) ? texture : null;
    }

    public struct RenderParams
    {
        public Material material;
        public Bounds worldBounds;
        public Rendering.ShadowCastingMode shadowCastingMode;
        public bool receiveShadows;

        public RenderParams(Material material) : this() { this.material = material; }
    }

    public static class Graphics
    {
        /// <summary>Appels de dessin de l'image en cours : mesh, matériau, nombre d'instances.</summary>
        public static readonly List<(string Mesh, string Material, int Instances)> Calls =
            new List<(string Mesh, string Material, int Instances)>();

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld)
        {
            Calls.Add((mesh.name, rparams.material.name, 1));
        }

        public static void RenderMeshInstanced(in RenderParams rparams, Mesh mesh, int submeshIndex,
            Matrix4x4[] instanceData, int instanceCount = -1, int startInstance = 0)
        {
            // startInstance is ignored here, unlike Unity, where it picks the first entry of
            // instanceData to draw.
            Calls.Add((mesh.name, rparams.material.name, instanceCount < 0 ? instanceData.Length : instanceCount));
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum ShadowCastingMode { Off, On }
}
