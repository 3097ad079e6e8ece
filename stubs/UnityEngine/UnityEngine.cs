// Stand-in for the Unity engine (UnityEngine.dll, with UnityEngine.UI's Image): only the members
// that LobbyName's plug-in and its hosts call. Nothing is rendered. Engine, the stand-in's own part,
// runs a frame the way the player loop does and keeps that frame's GUI draws for the host to read.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public HideFlags hideFlags { get; set; }

        // The stand-in has one scene and never unloads it, so every object already survives.
        public static void DontDestroyOnLoad(Object target) { }

        public static Object FindAnyObjectByType(Type type) => Engine.Objects.SelectMany(go => go.components)
            .FirstOrDefault(c => type.IsInstanceOfType(c) && c.gameObject.activeInHierarchy);
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Engine.Objects.Add(this);
            AddComponent<Transform>();
        }

        public string name { get; set; }
        public Transform transform { get; private set; }
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// Only the flag changes: OnEnable and OnDisable are never sent here, unlike Unity, which
        /// sends them when the object's active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T), true);
            c.gameObject = this;
            // A RectTransform takes the place of the plain Transform, as in Unity.
            if (c is Transform t) { components.Remove(transform); transform = t; }
            components.Add(c);
            // Awake is sent at once, even to a component on an inactive object and to components
            // that are not behaviours; Unity calls a MonoBehaviour's Awake only once its object is
            // active.
            Engine.Send(c, "Awake");
            return c;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public Component GetComponent(Type type) => gameObject.GetComponent(type);

        public Component GetComponentInParent(Type type)
        {
            for (var t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent(type) is Component c) return c;
            return null;
        }
    }

    public class Transform : Component
    {
        /// <summary>
        /// A plain property here: setting it keeps localPosition as it is and records no child on
        /// the parent, whereas Unity's setter keeps the world position unchanged.
        /// </summary>
        public Transform parent { get; set; }
        public Vector3 localPosition { get; set; }
    }

    public class RectTransform : Transform
    {
        /// <summary>
        /// Settable here; in Unity rect is read-only and is worked out from the anchors and size.
        /// </summary>
        public Rect rect { get; set; }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float realtimeSinceStartup { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
    }

    public static class Screen
    {
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
        /// <summary>
        /// The fullscreen argument is ignored here, unlike Unity, which also switches the
        /// full-screen mode.
        /// </summary>
        public static void SetResolution(int width, int height, bool fullscreen) { Screen.width = width; Screen.height = height; }
    }

    public static class Mathf
    {
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Clamp(float value, float min, float max) => Math.Max(min, Math.Min(max, value));
        public static float Clamp01(float value) => Clamp(value, 0f, 1f);
        public static float Pow(float f, float p) => (float)Math.Pow(f, p);
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static float Distance(Vector2 a, Vector2 b) => (float)Math.Sqrt((a.x - b.x) * (a.x - b.x) + (a.y - b.y) * (a.y - b.y));
        public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity => new Quaternion { w = 1f };
    }

    // The bottom row of a TRS matrix is always (0, 0, 0, 1), so only the top three rows are kept.
    public struct Matrix4x4
    {
        private float m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23;

        public static Matrix4x4 identity => TRS(Vector3.zero, Quaternion.identity, new Vector3(1f, 1f, 1f));

        public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new Matrix4x4
        {
            m00 = (1f - 2f * (q.y * q.y + q.z * q.z)) * s.x, m01 = 2f * (q.x * q.y - q.z * q.w) * s.y, m02 = 2f * (q.x * q.z + q.y * q.w) * s.z, m03 = pos.x,
            m10 = 2f * (q.x * q.y + q.z * q.w) * s.x, m11 = (1f - 2f * (q.x * q.x + q.z * q.z)) * s.y, m12 = 2f * (q.y * q.z - q.x * q.w) * s.z, m13 = pos.y,
            m20 = 2f * (q.x * q.z - q.y * q.w) * s.x, m21 = 2f * (q.y * q.z + q.x * q.w) * s.y, m22 = (1f - 2f * (q.x * q.x + q.y * q.y)) * s.z, m23 = pos.z,
        };

        public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(
            m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    }

    public struct Rect
    {
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float x { get; set; }
        public float y { get; set; }
        public float width { get; set; }
        public float height { get; set; }
        public override string ToString() => $"(x:{x:F2}, y:{y:F2}, width:{width:F2}, height:{height:F2})";
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1f, 1f, 1f, 1f);
        public static Color black => new Color(0f, 0f, 0f, 1f);
        public static Color operator *(Color x, Color y) => new Color(x.r * y.r, x.g * y.g, x.b * y.b, x.a * y.a);
        public override string ToString() => $"RGBA({r:F3}, {g:F3}, {b:F3}, {a:F3})";
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGBA(Color c)
        {
            string Hex(float v) => ((int)Math.Round(Mathf.Clamp01(v) * 255f)).ToString("X2");
            return Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
        }
    }

    public enum EventType { Repaint = 7 }

    public class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter = 4 }
    public enum TextClipping { Overflow, Clip }

    public class RectOffset
    {
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int left { get; set; }
        public int right { get; set; }
        public int top { get; set; }
        public int bottom { get; set; }
    }

    public class GUIContent
    {
        public GUIContent(string text) { this.text = text; }
        public string text { get; set; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; richText = other.richText;
            wordWrap = other.wordWrap; clipping = other.clipping; padding = other.padding;
            // Only these fields are copied; Unity's copy constructor copies the whole style, every
            // state included.
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }

        public int fontSize { get; set; } = 13;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public TextClipping clipping { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(0, 0, 0, 0);
        public GUIStyleState normal { get; set; } = new GUIStyleState();

        // No font is loaded: every shown character is half the font size wide, a line 1.25 times
        // its height. Rich text tags take no room.
        public Vector2 CalcSize(GUIContent content)
        {
            string shown = richText ? Regex.Replace(content.text, "<.*?>", "") : content.text;
            return new Vector2(shown.Length * fontSize * 0.5f + padding.left + padding.right, fontSize * 1.25f + padding.top + padding.bottom);
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle();
    }

    public class Texture : Object { }

    // Pixels are never shown, so none are kept.
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public static class GUIUtility
    {
        // The stand-in's clipboard: it keeps the last text copied.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;

        public static void Label(Rect position, GUIContent content, GUIStyle style) =>
            Engine.Draw("Label", position, content.text, color * style.normal.textColor, style.richText);

        public static void DrawTexture(Rect position, Texture image) => Engine.Draw("Texture", position, null, color, false);
    }

    /// <summary>What one GUI call drew: its rect on the screen (after GUI.matrix), text and colour.</summary>
    public sealed class GUIDraw
    {
        public string Kind, Text;
        public Rect Rect;
        public Color Color;
        public bool RichText;
        public override string ToString() => $"{Kind} {Rect} {Color}" + (Text == null ? "" : $" rich text {(RichText ? "on" : "off")}: \"{Text}\"");
    }

    /// <summary>The stand-in's own part, not Unity's API: the host runs frames and reads their draws.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        public static List<GUIDraw> Draws { get; } = new List<GUIDraw>();

        /// <summary>Moves the clock on, then sends Update, LateUpdate and OnGUI (with a Repaint
        /// event) to every active and enabled MonoBehaviour, by message name.</summary>
        public static void Frame(float seconds)
        {
            Time.unscaledDeltaTime = seconds;
            Time.realtimeSinceStartup += seconds;
            Draws.Clear();
            // Each frame brings a single Repaint event, so OnGUI runs once a frame; Unity calls it
            // at least twice, for Layout and Repaint, and again for input events.
            Event.current = new Event { type = EventType.Repaint };
            // Start, OnEnable and FixedUpdate are never sent here, unlike Unity's player loop.
            foreach (var message in new[] { "Update", "LateUpdate", "OnGUI" })
                foreach (var b in Objects.ToList().SelectMany(go => go.components.ToList()).OfType<MonoBehaviour>())
                {
                    if (!b.isActiveAndEnabled) continue;
                    if (message == "OnGUI") { GUI.matrix = Matrix4x4.identity; GUI.color = Color.white; }   // each OnGUI call starts afresh
                    Send(b, message);
                }
        }

        /// <summary>Drops every object, so the next run starts from an empty scene.</summary>
        public static void Clear() { Objects.Clear(); Draws.Clear(); }

        internal static void Send(Component c, string message) => c.GetType()
            .GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(c, null);

        internal static void Draw(string kind, Rect r, string text, Color color, bool richText)
        {
            var a = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            var b = GUI.matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
            Draws.Add(new GUIDraw { Kind = kind, Rect = new Rect(a.x, a.y, b.x - a.x, b.y - a.y), Text = text, Color = color, RichText = richText });
        }
    }
}

namespace UnityEngine.UI
{
    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
    }
}
