/*
 * Registers one builder per scene name with SceneManager. Each builder creates its objects
 * inactive, adds components and fills their private serialized fields through Add, so every field
 * is set while its object is still inactive; activation comes last. The two zone scenes share
 * BuildZone: Bac_Zone activates its list with the bench UI. Bac_Restauration builds the zone
 * without the bench UI, adds its own object wired to the zone's camera, rig and zone components,
 * and then activates everything.
 */
using System.Collections.Generic;
using System.Reflection;
using LANDANIX.Sandbox;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace LANDANIX.Example
{
    /// <summary>
    /// Les trois scènes du bac à sable, construites en code comme leur fichier de scène :
    /// objets créés dans l'ordre, composants ajoutés, champs sérialisés remplis par leur nom,
    /// puis objets activés (Awake, OnEnable). Un mesh ou un matériau vide et nommé tient
    /// la place de l'art manquant.
    /// </summary>
    public static class Scenes
    {
        public static void Register()
        {
            SceneManager.Register("Bac_Planete", BuildPlanet);
            // Only this scene passes true, which also adds the scene switcher.
            SceneManager.Register("Bac_Zone", () => Activate(BuildZone(true)));
            SceneManager.Register("Bac_Restauration", BuildRestoration);
        }

        private static void BuildPlanet()
        {
            var planetObject = Inactive("Planete");
            planetObject.AddComponent<MeshFilter>();
            planetObject.AddComponent<MeshRenderer>();
            var planet = planetObject.AddComponent<SandboxPlanet>();

            var cameraObject = Inactive("Camera");
            var camera = cameraObject.AddComponent<Camera>();
            var rig = Add<OrbitCameraRig>(cameraObject, ("_target", planetObject.transform));

            var picker = Inactive("Selection");
            Add<TilePicker>(picker, ("_planet", planet), ("_camera", camera), ("_rig", rig));

            // Activation follows list order, so the planet is active before the camera, the picker
            // and the switcher.
            Activate(new List<GameObject> { planetObject, cameraObject, picker, Switcher() });
        }

        private static List<GameObject> BuildZone(bool showBenchUi)
        {
            // The depot object is used only through its transform, which is passed to the zone.
            var depot = Inactive("Depot");

            var cameraObject = Inactive("Camera");
            var camera = cameraObject.AddComponent<Camera>();
            var rig = cameraObject.AddComponent<ZoneCameraRig>();

            var zone = Inactive("Zone");
            Add<SandboxZone>(zone,
                ("_depot", depot.transform), ("_camera", camera), ("_rig", rig), ("_showBenchUi", showBenchUi),
                ("_wasteMesh", Placeholder("Dechet")), ("_wasteMaterial", new Material("Dechet")),
                ("_robotMesh", Placeholder("Robot")), ("_robotMaterial", new Material("Robot")),
                ("_robotCarryingMaterial", new Material("Robot charge")),
                ("_robotControlledMaterial", new Material("Robot en main")),
                ("_obstacleMesh", Placeholder("Obstacle")), ("_obstacleMaterial", new Material("Obstacle")));

            var objects = new List<GameObject> { depot, cameraObject, zone };
            // Each scene ends up with one switcher: BuildZone adds it when the bench UI is shown,
            // and otherwise BuildRestoration adds it.
            if (showBenchUi) objects.Add(Switcher());
            return objects;
        }

        private static void BuildRestoration()
        {
            // The lookups below rely on BuildZone's list order: 0 depot, 1 camera, 2 zone.
            // Reordering that list breaks them.
            var objects = BuildZone(false);
            var restoration = Inactive("Restauration");
            Add<SandboxRestoration>(restoration,
                ("_zone", objects[2].GetComponent<SandboxZone>()), ("_camera", objects[1].GetComponent<Camera>()),
                ("_rig", objects[1].GetComponent<ZoneCameraRig>()), ("_machineMesh", Placeholder("Machine")),
                ("_depollueurMaterial", new Material("Depollueur")), ("_epurateurMaterial", new Material("Epurateur")),
                ("_pompeMaterial", new Material("Pompe")), ("_irrigateurMaterial", new Material("Irrigateur")),
                ("_mapMaterial", new Material("Carte")), ("_baseMaterial", new Material("Base")));
            objects.Add(restoration);
            objects.Add(Switcher());
            Activate(objects);
        }

        private static GameObject Switcher()
        {
            var switcher = Inactive("Scenes");
            switcher.AddComponent<SandboxSceneSwitcher>();
            return switcher;
        }

        private static GameObject Inactive(string name)
        {
            var gameObject = new GameObject(name);
            gameObject.SetActive(false);
            return gameObject;
        }

        /// <summary>
        /// The name carries through to Graphics.Calls, so the host's draw list shows which
        /// placeholder was drawn.
        /// </summary>
        private static Mesh Placeholder(string name) => new Mesh { name = name };

        /// <summary>Ajoute le composant et remplit ses champs sérialisés par leur nom.</summary>
        private static T Add<T>(GameObject gameObject, params (string Field, object Value)[] fields) where T : Component, new()
        {
            T component = gameObject.AddComponent<T>();
            foreach (var (field, value) in fields)
                typeof(T).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).SetValue(component, value);
            return component;
        }

        private static void Activate(List<GameObject> objects)
        {
            foreach (var gameObject in objects) gameObject.SetActive(true);
        }
    }
}
