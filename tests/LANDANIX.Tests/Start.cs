using System.IO;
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
            string data = Path.Combine(Path.GetTempPath(), "landanix-tests-" + Path.GetRandomFileName());
            Application.persistentDataPath = data;
            var host = new Host(scene);
            host.Frames(1);
            return host;
        }
    }
}
