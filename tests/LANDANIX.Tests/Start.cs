using System.IO;
using System.Reflection;
using LANDANIX.Example;
using UnityEngine;
using Xunit;

// Le moteur doublé est un état global : les scènes passent une à une.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LANDANIX.Tests
{
    internal static class Start
    {
        /// <summary>Hôte sur une scène, les relevés dans un dossier temporaire neuf.</summary>
        public static Host Scene(string scene)
        {
            // A fresh folder per scene keeps records from earlier tests from being read back; the
            // reload test expects exactly one run on disk.
            string data = Path.Combine(Path.GetTempPath(), "landanix-tests-" + Path.GetRandomFileName());
            // Set before the host is built, so the scene writes its records into the new folder.
            Application.persistentDataPath = data;
            var host = new Host(scene);
            // One frame so the scene's objects exist before tests look them up.
            host.Frames(1);
            return host;
        }

        /// <summary>Etat prive d'un script, lu comme l'inspecteur d'Unity le montrerait.</summary>
        public static T Field<T>(object script, string name) =>
            (T)script.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(script);

        /// <summary>Reglage serialise change comme dans l'inspecteur.</summary>
        public static void Set(object script, string name, object value) =>
            script.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(script, value);

        /// <summary>Pixel (origine en bas a gauche) ou la camera voit un point du monde.</summary>
        public static Vector2 ScreenOf(Vector3 world)
        {
            Transform camera = Object.FindObjectOfType<Camera>().transform;
            Vector3 local = Quaternion.Inverse(camera.rotation) * (world - camera.position);
            // The projection assumes a 60° vertical field of view (half-angle 30°, tan ≈ 0.577); a
            // point straight ahead lands at the screen centre.
            float tan = (float)System.Math.Tan(30f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            return new Vector2((local.x / local.z / (tan * aspect) + 1f) * 0.5f * Screen.width,
                (local.y / local.z / tan + 1f) * 0.5f * Screen.height);
        }

        /// <summary>Fait tourner des images jusqu'a la condition, au plus <paramref name="limit"/>.</summary>
        public static void Until(this Host host, System.Func<bool> done, int limit)
        {
            // The condition is checked before each frame, so one already met costs no frame.
            for (int i = 0; i < limit && !done(); i++) host.Frames(1);
            Assert.True(done(), "condition jamais atteinte");
        }
    }
}
