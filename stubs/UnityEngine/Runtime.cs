// Doublure du moteur Unity (stand-in) : temps, écran, application, journal et chargement de scènes.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float timeScale { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1280;
        public static int height { get; set; } = 720;
    }

    public static class Application
    {
        private static string _persistentDataPath;

        public static bool isPlaying => true;

        /// <summary>Dossier de données du joueur, créé au besoin : LANDANIX sous les données locales de l'utilisateur.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (_persistentDataPath == null)
                    _persistentDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LANDANIX");
                Directory.CreateDirectory(_persistentDataPath);
                return _persistentDataPath;
            }
            set { _persistentDataPath = value; }
        }
    }

    public static class Debug
    {
        public static void LogWarning(object message) { Console.Error.WriteLine(message); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    /// <summary>
    /// Les scènes sont construites par l'hôte, qui inscrit un constructeur par nom. LoadScene
    /// prend effet en fin d'image : OnDisable des scripts actifs, les objets partent, la scène
    /// nommée est construite.
    /// </summary>
    public static class SceneManager
    {
        private static readonly Dictionary<string, Action> Builders = new Dictionary<string, Action>();
        private static string _active = "";
        private static string _pending;

        public static void Register(string sceneName, Action build) { Builders[sceneName] = build; }

        public static Scene GetActiveScene() => new Scene { name = _active };

        public static void LoadScene(string sceneName)
        {
            if (!Builders.ContainsKey(sceneName))
                throw new ArgumentException($"Scène inconnue : {sceneName} (connues : {string.Join(", ", Builders.Keys)}).");
            _pending = sceneName;
        }

        /// <summary>Charge la scène demandée, s'il y en a une.</summary>
        public static void LoadPending()
        {
            if (_pending == null) return;
            string sceneName = _pending;
            _pending = null;

            foreach (var gameObject in GameObject.Loaded) gameObject.SetActive(false);
            GameObject.Loaded.Clear();

            _active = sceneName;
            Builders[sceneName]();
        }
    }
}
