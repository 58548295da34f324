/*
 * Stand-in for the Unity engine (UnityEngine, UnityEngine.InputSystem, UnityEngine.SceneManagement):
 * plain versions of the members that the plugin and the stand-in game call, and Host, the engine's
 * own loop, which the example and the tests drive. Host.Frame advances Time, calls Update on every
 * live MonoBehaviour, then OnGUI with a Layout and a Repaint event, and keeps what that Repaint drew
 * in Host.Drawn. No rendering happens: a draw is only recorded, in screen pixels.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        private static int lastId;
        private readonly int id = ++lastId;
        internal bool keepOnLoad;

        public int GetInstanceID() => id;

        /// <summary>
        /// A component keeps its whole GameObject, as in Unity.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
            (target is Component component ? component.gameObject : target).keepOnLoad = true;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new();
        internal readonly List<Component> Components = new();

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
            Live.Add(this);
        }

        public string name;
        public Transform transform { get; }

        /// <summary>
        /// Calls the new component's Awake at once, as Unity does.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true)!;
            component.gameObject = this;
            Components.Add(component);
            Host.Send(component, "Awake");
            return component;
        }

        public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

        internal void Destroy()
        {
            Live.Remove(this);
            foreach (Component component in Components.ToList()) Host.Send(component, "OnDestroy");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.Components.OfType<T>().ToArray();
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static float Abs(float f) => Math.Abs(f);
        public static float Sqrt(float f) => MathF.Sqrt(f);
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static int RoundToInt(float f) => (int)MathF.Round(f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Vector2 position => new(x, y);

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
    }

    /// <summary>
    /// Only scaling is needed, so only the diagonal is kept.
    /// </summary>
    public struct Matrix4x4
    {
        public float m00, m11, m22;

        public static Matrix4x4 Scale(Vector3 vector) => new() { m00 = vector.x, m11 = vector.y, m22 = vector.z };
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { MiddleLeft, MiddleCenter, MiddleRight }
    public enum TextClipping { Overflow, Clip }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
            alignment = other.alignment;
            clipping = other.clipping;
            wordWrap = other.wordWrap;
        }

        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap;
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new() { fontSize = 13, wordWrap = true };
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private readonly int width;
        private readonly Color[] pixels;

        public Texture2D(int width, int height)
        {
            this.width = width;
            pixels = new Color[width * height];
        }

        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;

        /// <summary>
        /// Unity uploads the pixels to the graphics card here; there is none.
        /// </summary>
        public void Apply()
        {
        }
    }

    public enum EventType { Layout, Repaint }

    public class Event
    {
        public static Event current { get; } = new();
        public EventType type { get; internal set; }
    }

    /// <summary>
    /// One thing drawn: a label's text in its rect, or a texture (Text null), with the GUI colour.
    /// </summary>
    public record DrawCall(Rect Rect, Color Color, string? Text);

    public static class GUI
    {
        public static GUISkin skin { get; } = new();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.Scale(new Vector3(1f, 1f, 1f));

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);
        public static void DrawTexture(Rect position, Texture image) => Record(position, null);

        private static void Record(Rect r, string? text)
        {
            Rect screen = new(r.x * matrix.m00, r.y * matrix.m11, r.width * matrix.m00, r.height * matrix.m11);
            Host.Drawn.Add(new DrawCall(screen, color, text));
        }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    /// <summary>
    /// The engine's part: frames, input and the record of what was drawn. Input given before a
    /// frame is seen by that frame.
    /// </summary>
    public static class Host
    {
        /// <summary>
        /// What the last Repaint drew, in order.
        /// </summary>
        public static readonly List<DrawCall> Drawn = new();

        public static void Frame(float seconds = 1f / 60f)
        {
            Time.frameCount++;
            Time.deltaTime = seconds;
            Time.time += seconds;
            Time.unscaledTime += seconds;
            Keyboard.current.BeginFrame();
            Mouse.current.leftButton.BeginFrame();
            List<Component> all = GameObject.Live.ToList().SelectMany(g => g.Components.ToList()).ToList();
            foreach (Component c in all) Send(c, "Update");
            Event.current.type = EventType.Layout;
            foreach (Component c in all) Send(c, "OnGUI");
            Event.current.type = EventType.Repaint;
            Drawn.Clear();
            foreach (Component c in all) Send(c, "OnGUI");
        }

        public static void Press(Key key) => Keyboard.current[key].Press();
        public static void Release(Key key) => Keyboard.current[key].Release();
        public static void PressMouse() => Mouse.current.leftButton.Press();
        public static void ReleaseMouse() => Mouse.current.leftButton.Release();

        /// <summary>
        /// In Input System coordinates: pixels from the bottom left.
        /// </summary>
        public static void MoveMouse(float x, float y) => Mouse.current.position.value = new Vector2(x, y);

        /// <summary>
        /// Calls a Unity message (Awake, Update, OnGUI, OnDestroy) where the component's class has
        /// one, public or not. An exception is logged and the loop goes on, as in Unity.
        /// </summary>
        internal static void Send(Component component, string message)
        {
            (Type, string) key = (component.GetType(), message);
            if (!Messages.TryGetValue(key, out MethodInfo? method))
            {
                for (Type? type = key.Item1; type != null && method == null; type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, Type.EmptyTypes);
                Messages[key] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine("[Unity] " + e.InnerException);
            }
        }

        /// <summary>
        /// Each class's message methods, looked up once rather than on every frame.
        /// </summary>
        private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new();
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class ButtonControl
    {
        private bool pressedSinceFrame;
        public bool isPressed { get; private set; }
        public bool wasPressedThisFrame { get; private set; }

        internal void Press()
        {
            isPressed = true;
            pressedSinceFrame = true;
        }

        internal void Release() => isPressed = false;

        internal void BeginFrame()
        {
            wasPressedThisFrame = pressedSinceFrame;
            pressedSinceFrame = false;
        }
    }

    public class KeyControl : ButtonControl
    {
    }

    public class Vector2Control
    {
        internal Vector2 value;
        public Vector2 ReadValue() => value;
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new();
        public static Keyboard current { get; } = new();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl? control)) keys[key] = control = new KeyControl();
                return control;
            }
        }

        internal void BeginFrame()
        {
            foreach (KeyControl key in keys.Values) key.BeginFrame();
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new();
        public ButtonControl leftButton { get; } = new();
        public Vector2Control position { get; } = new();
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode>? sceneLoaded;

        /// <summary>
        /// A single load destroys every object not kept with DontDestroyOnLoad, as in Unity.
        /// </summary>
        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            if (mode == LoadSceneMode.Single)
            {
                foreach (GameObject g in GameObject.Live.Where(g => !g.keepOnLoad).ToList()) g.Destroy();
            }
            sceneLoaded?.Invoke(new Scene { name = sceneName }, mode);
        }
    }
}
