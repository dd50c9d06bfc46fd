// Stand-in for the Unity engine's maths, colour, rendering and immediate-mode GUI types (UnityEngine,
// UnityEngine.Rendering). Nothing is drawn: GUILayout.Label keeps each frame's labels and a
// LineRenderer keeps its ends, colours, width and enabled, so the host's part can show them.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 up { get { return new Vector3(0f, 1f, 0f); } }

        public float sqrMagnitude { get { return x * x + y * y + z * z; } }

        public static Vector3 operator +(Vector3 a, Vector3 b) { return new Vector3(a.x + b.x, a.y + b.y, a.z + b.z); }
        public static Vector3 operator -(Vector3 a, Vector3 b) { return new Vector3(a.x - b.x, a.y - b.y, a.z - b.z); }
        public static Vector3 operator *(Vector3 a, float d) { return new Vector3(a.x * d, a.y * d, a.z * d); }

        public static float Distance(Vector3 a, Vector3 b) { return (float)Math.Sqrt((a - b).sqrMagnitude); }

        public override string ToString() { return ToString("F2"); }

        public string ToString(string format)
        {
            return "(" + x.ToString(format, CultureInfo.InvariantCulture) + ", " + y.ToString(format, CultureInfo.InvariantCulture)
                 + ", " + z.ToString(format, CultureInfo.InvariantCulture) + ")";
        }
    }

    public struct Quaternion
    {
        public float x, y, z, w;
        public static Quaternion identity { get { return new Quaternion { w = 1f }; } }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { return Byte(c.r) + Byte(c.g) + Byte(c.b); }

        private static string Byte(float v) { return ((int)Math.Round(Math.Max(0f, Math.Min(1f, v)) * 255f)).ToString("X2"); }
    }

    public static class Mathf
    {
        public static int FloorToInt(float f) { return (int)Math.Floor(f); }
        public static int Min(int a, int b) { return Math.Min(a, b); }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 and settable in this stub; in Unity it is read-only and gives the real
        /// screen width.
        /// </summary>
        public static int width { get; set; } = 1920;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Always gives a new shader with the asked name here; Unity gives null when no shader of
        /// that name exists.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        public Material(Shader shader) { name = shader == null ? "" : shader.name; }
    }

    public class Sprite : Object { }

    public class Texture2D : Object
    {
        public Texture2D(int width, int height) { }
        /// <summary>
        /// SetPixel and Apply keep nothing here, whereas Unity stores the pixel and uploads the
        /// texture on Apply.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public enum LineTextureMode { Stretch, Tile }

    public class LineRenderer : Component
    {
        private Vector3[] m_positions = new Vector3[0];

        public bool enabled { get; set; } = true;
        public Material material { get; set; }
        public bool useWorldSpace { get; set; }
        public int numCapVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public float widthMultiplier { get; set; }

        public int positionCount
        {
            get { return m_positions.Length; }
            set { Array.Resize(ref m_positions, value); }
        }

        public void SetPosition(int index, Vector3 position) { m_positions[index] = position; }
        public Vector3 GetPosition(int index) { return m_positions[index]; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyleState normal = new GUIStyleState();
        public int fontSize;
        public FontStyle fontStyle;

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState { background = other.normal.background, textColor = other.normal.textColor };
            fontSize = other.fontSize;
            fontStyle = other.fontStyle;
        }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent();
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle();
        public GUIStyle label = new GUIStyle { normal = new GUIStyleState { textColor = Color.white } };
    }

    public static class GUI
    {
        public static GUISkin skin { get; } = new GUISkin();
        /// <summary>
        /// Draws nothing here, unlike Unity, which draws the box.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) { }
    }

    public static class GUILayout
    {
        // What this frame's OnGUI drew: each label's text and colour.
        public static readonly List<KeyValuePair<string, Color>> s_labels = new List<KeyValuePair<string, Color>>();

        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        /// <summary>
        /// Records the text and the style's normal text colour instead of drawing, as Unity would.
        /// </summary>
        public static void Label(string text, GUIStyle style) { s_labels.Add(new KeyValuePair<string, Color>(text, style.normal.textColor)); }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}
