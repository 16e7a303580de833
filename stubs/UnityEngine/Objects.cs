// Doublure du moteur Unity (stand-in) : objets de scène, composants et boucle du joueur.
// Rien n'est rendu ; les messages (Awake, OnEnable, Update…) sont trouvés par leur nom, comme dans Unity.
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        // Les ressources n'occupent rien hors du GPU : il n'y a rien à libérer.
        public static void Destroy(Object obj) { }

        public static void DestroyImmediate(Object obj) { }

        /// <summary>Premier composant de ce type dans la scène chargée.</summary>
        public static T FindObjectOfType<T>() where T : Component
        {
            foreach (var gameObject in GameObject.Loaded)
            {
                var found = gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return null;
        }
    }

    public sealed class GameObject : Object
    {
        /// <summary>Objets de la scène active, dans l'ordre de création.</summary>
        internal static readonly List<GameObject> Loaded = new List<GameObject>();

        internal readonly List<Component> Components = new List<Component>();

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            Loaded.Add(this);
        }

        /// <summary>Ajoute le composant ; sur un objet actif, son Awake puis son OnEnable passent aussitôt.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            T component = Attach(new T());
            if (activeSelf) Activate(component);
            return component;
        }

        public T GetComponent<T>() where T : Component
        {
            foreach (var component in Components)
                if (component is T found) return found;
            return null;
        }

        public void SetActive(bool value)
        {
            if (value == activeSelf) return;
            activeSelf = value;
            foreach (var component in Components.ToArray())
            {
                if (value) Activate(component);
                else if (component is MonoBehaviour script && script.enabled) script.Send("OnDisable");
            }
        }

        private T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        private static void Activate(Component component)
        {
            if (!(component is MonoBehaviour script)) return;
            if (!script.Awoken)
            {
                script.Awoken = true;
                script.Send("Awake");
            }
            if (script.enabled) script.Send("OnEnable");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeSelf;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken;

        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message,
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null);
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); }
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * new Vector3(1f, 0f, 0f);

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;
    }

    public sealed class Camera : Behaviour
    {
        /// <summary>Champ vertical, en degrés.</summary>
        public float fieldOfView { get; set; } = 60f;

        /// <summary>Rayon de perspective par un pixel (origine de l'écran en bas à gauche).</summary>
        public Ray ScreenPointToRay(Vector2 pixel)
        {
            float tan = (float)System.Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float aspect = (float)Screen.width / Screen.height;
            var local = new Vector3((pixel.x / Screen.width * 2f - 1f) * tan * aspect, (pixel.y / Screen.height * 2f - 1f) * tan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Component { }

    /// <summary>
    /// Boucle du joueur, comme celle d'Unity : Update de chaque script actif, puis LateUpdate,
    /// puis OnGUI ; en fin d'image, l'état des entrées passe à l'image suivante et la scène
    /// demandée par LoadScene est chargée.
    /// </summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float step)
        {
            Time.unscaledDeltaTime = step;
            Time.deltaTime = step * Time.timeScale;
            Graphics.Calls.Clear();

            var scripts = new List<MonoBehaviour>();
            foreach (var gameObject in GameObject.Loaded)
                foreach (var component in gameObject.Components)
                    if (component is MonoBehaviour script) scripts.Add(script);

            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                if (message == "OnGUI") GUI.BeginFrame();
                foreach (var script in scripts)
                    if (script.isActiveAndEnabled) script.Send(message);
            }

            InputSystem.Controls.ButtonControl.EndFrame();
            SceneManagement.SceneManager.LoadPending();
        }
    }
}
