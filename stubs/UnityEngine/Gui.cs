// Stand-in for Unity's immediate-mode GUI (GUI, GUIStyle, GUIContent, Event), Texture2D and Font.
// Not a renderer: each draw is recorded for the frame with its absolute rect, colour and, for a
// label, its text, size and font (Host.Drawn).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextClipping { Overflow, Clip }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum TextureFormat { RGB24, RGBA32, ARGB32 }

    public sealed class Event
    {
        public static Event current { get; internal set; }
        public EventType type { get; set; }
    }

    public sealed class GUIContent
    {
        public string text { get; set; }
    }

    public sealed class GUIStyleState
    {
        public Texture2D background { get; set; }
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public RectOffset border { get; set; } = new RectOffset();
        public TextAnchor alignment { get; set; }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public TextClipping clipping { get; set; }

        public void Draw(Rect position, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
        {
            GUI.Record("box", position, GUI.color * GUI.backgroundColor, null, this);
        }

        /// <summary>Size from the text's length and the font size (13 when unset).</summary>
        public Vector2 CalcSize(GUIContent content)
        {
            // The stub estimates the width as 0.56 of the font size per character, or 0.62 for
            // bold; Unity measures the real glyphs of the style's font.
            int size = fontSize > 0 ? fontSize : 13;
            float per = fontStyle == FontStyle.Bold ? 0.62f : 0.56f;
            return new Vector2((content.text ?? "").Length * size * per, size * 1.25f);
        }
    }

    public static class GUI
    {
        private static readonly Stack<Vector2> Groups = new Stack<Vector2>();
        private static Vector2 _origin;

        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static int depth { get; set; }

        public static void DrawTexture(Rect position, Texture image) { Record("texture", position, color, null, null); }

        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { Record("texture", position, color, null, null); }

        public static void Label(Rect position, GUIContent content, GUIStyle style)
        {
            Record("label", position, style.normal.textColor * color, content.text, style);
        }

        /// <summary>Later rects are relative to this one's origin until EndGroup.</summary>
        public static void BeginGroup(Rect position)
        {
            Groups.Push(_origin);
            _origin = new Vector2(_origin.x + position.x, _origin.y + position.y);
        }

        public static void EndGroup() { _origin = Groups.Pop(); }

        internal static void StartFrame()
        {
            Groups.Clear();
            _origin = new Vector2(0f, 0f);
        }

        internal static void Record(string kind, Rect r, Color c, string text, GUIStyle style)
        {
            Host.Record(new Drawn
            {
                Kind = kind,
                Rect = new Rect(r.x + _origin.x, r.y + _origin.y, r.width, r.height),
                Color = c,
                Text = text,
                FontSize = style != null ? style.fontSize : 0,
                Font = style != null && style.font != null ? style.font.name : null,
                FontStyle = style != null ? style.fontStyle : FontStyle.Normal
            });
        }
    }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
        }

        public int width { get; }
        public int height { get; }

        /// <summary>
        /// Both methods do nothing in this stub; Unity stores the pixel, and Apply uploads the
        /// changes to the GPU.
        /// </summary>
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
    }

    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }

        /// <summary>The named font when the host lists it among the OS fonts, else null.</summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size)
        {
            return Host.OsFonts.Contains(fontname) ? new Font(fontname) : null;
        }
    }
}
