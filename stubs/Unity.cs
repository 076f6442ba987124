// Stand-in for the Unity engine (UnityEngine, its UI, SceneManagement and the Input System's
// keyboard), which no registry serves: only the members InfernoMap, the stand-in game and the
// tests call. Nothing is rendered; EngineLoop plays the frames that Unity's player loop would.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UnityEngine
{
    public class Object
    {
        internal bool Destroyed;

        public virtual string name { get; set; }
        internal virtual bool Alive => !Destroyed;

        /// <summary>
        /// Unity also keeps the GameObject of a component passed here; this stub keeps only a
        /// GameObject and ignores any other target.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            if (target is GameObject go)
            {
                go.KeptSelf = true;
            }
        }

        /// <summary>
        /// Unity destroys the object at the end of the current frame; this stub marks it destroyed
        /// at once, so it compares equal to null straight after the call.
        /// </summary>
        public static void Destroy(Object obj) => obj.Destroyed = true;

        /// <summary>
        /// As in Unity, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) => IsLive(a) ? IsLive(b) && ReferenceEquals(a, b) : !IsLive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => base.Equals(other);
        public override int GetHashCode() => base.GetHashCode();

        private static bool IsLive(Object o) => !ReferenceEquals(o, null) && o.Alive;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        internal bool KeptSelf;

        public GameObject(string name)
        {
            this.name = name;
            // Every transform is a RectTransform here, so a UI component needs no swap.
            transform = new RectTransform { gameObject = this };
            All.Add(this);
        }

        /// <summary>
        /// Any string is accepted here, unlike Unity, which throws for a tag that is not defined.
        /// </summary>
        public string tag { get; set; } = "Untagged";
        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;

        private GameObject Parent => transform.parent?.gameObject;
        internal override bool Alive => !Destroyed && (Parent is null || Parent.Alive);
        internal bool ActiveInHierarchy => activeSelf && (Parent is null || Parent.ActiveInHierarchy);
        internal bool Kept => Parent is null ? KeptSelf : Parent.Kept;

        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Throws as the IL2CPP runtime does for an unregistered injected type, and for uGUI on a
        /// build that lacks it.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            Type type = typeof(T);
            if (!EngineLoop.HasUgui && (type == typeof(Canvas) || type == typeof(RawImage)))
            {
                throw new TypeLoadException(type.Name + " is stripped from this build.");
            }

            if (type.Assembly != typeof(GameObject).Assembly && !ClassInjector.Registered.Contains(type))
            {
                throw new InvalidOperationException(type.Name + " is not registered in the IL2CPP domain.");
            }

            T component = (T)(type.GetConstructor(new[] { typeof(IntPtr) }) != null
                ? Activator.CreateInstance(type, IntPtr.Zero)
                : Activator.CreateInstance(type));
            component.gameObject = this;
            Components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault();

        public static GameObject Find(string name) =>
            All.FirstOrDefault(g => g.Alive && g.ActiveInHierarchy && g.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        internal override bool Alive => !Destroyed && gameObject.Alive;
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour(IntPtr pointer)
        {
        }
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
        public Transform parent { get; private set; }

        /// <summary>
        /// worldPositionStays is ignored and position never follows the parent, so this acts as if
        /// it were always true; in Unity, false keeps the local position and moves the object with
        /// its new parent.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    public class Camera : Behaviour
    {
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }

        public static Camera main => allCameras.FirstOrDefault(c => c.gameObject.tag == "MainCamera");

        public static Camera[] allCameras => GameObject.All
            .Where(g => g.Alive && g.ActiveInHierarchy)
            .Select(g => g.GetComponent<Camera>())
            .Where(c => c != null && c.enabled)
            .ToArray();
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public class Texture : Object
    {
    }

    public class RenderTexture : Texture
    {
    }

    public class Texture2D : Texture
    {
        private static Texture2D _white;
        private Color32[] _pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _pixels = new Color32[width * height];
        }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// Unity's whiteTexture is white; this one's pixels are left at zero, which is transparent
        /// black.
        /// </summary>
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4, TextureFormat.RGBA32, false);

        public void SetPixels32(Il2CppStructArray<Color32> colors) => _pixels = colors.Items;
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();

        /// <summary>
        /// Nothing to upload: the stand-in has no GPU.
        /// </summary>
        public void Apply(bool updateMipmaps)
        {
        }
    }

    public enum RenderMode { ScreenSpaceOverlay }
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum EventType { Layout, Repaint }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
        public static float Distance(Vector2 a, Vector2 b) => MathF.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public struct Color32
    {
        public byte r;
        public byte g;
        public byte b;
        public byte a;

        public Color32(byte r, byte g, byte b, byte a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public float xMax => x + width;
        public float yMax => y + height;
    }

    public static class Mathf
    {
        public const float Deg2Rad = MathF.PI / 180f;

        public static float Min(float a, float b) => MathF.Min(a, b);
        public static float Max(float a, float b) => MathF.Max(a, b);
        public static float Abs(float f) => MathF.Abs(f);
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 here; in Unity it is the current screen or window width.
        /// </summary>
        public static int width => 1920;
    }

    public static class GUI
    {
        /// <summary>
        /// The frame's draws, for a test to read, since nothing is rendered.
        /// </summary>
        public static readonly List<(Rect Rect, Color Color)> Draws = new List<(Rect Rect, Color Color)>();

        public static Color color { get; set; } = Color.white;

        public static void DrawTexture(Rect position, Texture image)
        {
            if (!EngineLoop.HasImgui)
            {
                throw new MissingMethodException("GUI.DrawTexture is stripped from this build.");
            }

            Draws.Add((position, color));
        }
    }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; internal set; }
    }

    /// <summary>
    /// Plays the frames of Unity's player loop, which has no public call, for the stand-in game
    /// and the tests, and says which parts of the engine the game was built without.
    /// </summary>
    public static class EngineLoop
    {
        public static bool HasUgui { get; set; } = true;
        public static bool HasImgui { get; set; } = true;

        public static void Frame(float deltaTime)
        {
            Time.unscaledTime += deltaTime;
            GUI.Draws.Clear();
            List<MonoBehaviour> live = GameObject.All.Where(g => g.Alive && g.ActiveInHierarchy)
                .SelectMany(g => g.Components.OfType<MonoBehaviour>())
                .Where(b => b.enabled)
                .ToList();
            // Unity also sends Awake, Start, LateUpdate and other messages; this loop sends only
            // Update and OnGUI, with exactly one Layout and one Repaint pass a frame.
            Send(live, "Update");
            Event.current = new Event { type = EventType.Layout };
            Send(live, "OnGUI");
            Event.current = new Event { type = EventType.Repaint };
            Send(live, "OnGUI");
            Event.current = null;
            // A key counts as pressed for one frame only.
            Keyboard.current = new Keyboard();
        }

        /// <summary>
        /// A new empty engine, as at the game's start.
        /// </summary>
        public static void Reset()
        {
            GameObject.All.ForEach(Object.Destroy);
            GameObject.All.Clear();
            ClassInjector.Registered.Clear();
            SceneManager.ActiveName = "";
            Time.unscaledTime = 0f;
            Keyboard.current = new Keyboard();
            GUI.Draws.Clear();
            HasUgui = true;
            HasImgui = true;
        }

        private static void Send(List<MonoBehaviour> behaviours, string message)
        {
            foreach (MonoBehaviour behaviour in behaviours)
            {
                behaviour.GetType()
                    .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.Invoke(behaviour, null);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public class RawImage : Behaviour
    {
        public Texture texture { get; set; }
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        internal static string ActiveName = "";

        public static Scene GetActiveScene() => new Scene { name = ActiveName };

        /// <summary>
        /// As in Unity, every object not kept with DontDestroyOnLoad goes with the old scene.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            // Unity finishes LoadScene in the next frame and fails for a scene that is not in the
            // build; this stub takes any name and destroys the unkept objects at once.
            ActiveName = sceneName;
            GameObject.All.Where(g => !g.Kept).ToList().ForEach(Object.Destroy);
        }
    }
}

namespace UnityEngine.InputSystem
{
    public class Keyboard
    {
        public static Keyboard current { get; internal set; } = new Keyboard();

        public KeyControl f6Key { get; } = new KeyControl();
        public KeyControl f7Key { get; } = new KeyControl();
        public KeyControl equalsKey { get; } = new KeyControl();
        public KeyControl numpadPlusKey { get; } = new KeyControl();
        public KeyControl minusKey { get; } = new KeyControl();
        public KeyControl numpadMinusKey { get; } = new KeyControl();
    }

    /// <summary>
    /// In the Input System wasPressedThisFrame is read-only and follows the device; here it is a
    /// plain settable flag.
    /// </summary>
    public class KeyControl
    {
        /// <summary>
        /// Set by the stand-in game or a test before the frame in which the key is pressed.
        /// </summary>
        public bool wasPressedThisFrame { get; set; }
    }
}
