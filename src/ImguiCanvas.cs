/*
 * Draws HUD primitives with Unity's immediate-mode GUI: flat fills, chamfered outlined panels,
 * text, and scanline and diagonal-stripe overlays, inside nested clip groups. Callers bracket each
 * frame with Begin and End. Begin creates the shared textures and saves GUI.color and
 * GUI.backgroundColor, which the draw calls overwrite; End closes any groups left open and
 * restores both colours. Callers always pass absolute coordinates, because PushClip records each
 * group's origin and ToRect subtracts it. Panel textures and text styles are built lazily and
 * cached by size keys, and Release destroys the generated textures.
 */
using System;
using System.Collections.Generic;
using NeonHud.Core;
using UnityEngine;

namespace NeonHud
{
    internal sealed class ImguiCanvas : ICanvas
    {
        /// <summary>
        /// Created by EnsureBasics; Unity's null check also reports them null after Release
        /// destroys them, so the next Begin rebuilds them.
        /// </summary>
        private Texture2D _white, _scan, _stripes;
        /// <summary>
        /// Panel textures and their 9-slice borders, all three keyed by the same packed (tl, br,
        /// edge) key from Panel, so panels of any size with equal chamfers and edge share one pair.
        /// </summary>
        private readonly Dictionary<int, Texture2D> _fillTex = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, Texture2D> _edgeTex = new Dictionary<int, Texture2D>();
        private readonly Dictionary<int, RectOffset> _borders = new Dictionary<int, RectOffset>();
        /// <summary>
        /// Text styles keyed by rounded pixel size times two, plus one for bold.
        /// </summary>
        private readonly Dictionary<int, GUIStyle> _textStyles = new Dictionary<int, GUIStyle>();
        /// <summary>
        /// Shared across calls; each draw sets the border, background or text just before using it.
        /// </summary>
        private readonly GUIStyle _panelStyle = new GUIStyle();
        private readonly GUIContent _content = new GUIContent();
        /// <summary>
        /// Saved origins of the enclosing groups; PopClip restores the top one.
        /// </summary>
        private readonly Stack<Vector2> _groups = new Stack<Vector2>();
        /// <summary>
        /// Absolute position of the innermost open group, subtracted by ToRect.
        /// </summary>
        private float _ox, _oy;
        private Color _savedColor, _savedBg;
        private Font _font;

        /// <summary>
        /// Each cached style captured the font that was current when it was built, so the cache is
        /// emptied and the styles are rebuilt with the new font.
        /// </summary>
        public Font Font { get { return _font; } set { _font = value; _textStyles.Clear(); } }

        public void Begin()
        {
            EnsureBasics();
            _ox = 0f; _oy = 0f; // groups are balanced per frame, so each frame starts at 0
            _savedColor = GUI.color;
            _savedBg = GUI.backgroundColor;
        }

        /// <summary>
        /// Leftover groups are popped first so the GUI group nesting is balanced before the frame
        /// ends; then the colours saved by Begin are put back.
        /// </summary>
        public void End()
        {
            while (_groups.Count > 0) PopClip();
            GUI.color = _savedColor;
            GUI.backgroundColor = _savedBg;
        }

        public void Fill(RectF r, Col c)
        {
            // Fully transparent or empty rects draw nothing; the 1x1 white texture stretched over
            // the rect takes its colour entirely from GUI.color.
            if (c.A <= 0f || r.W <= 0f || r.H <= 0f) return;
            GUI.color = ToColor(c);
            GUI.DrawTexture(ToRect(r), _white);
        }

        public void Panel(RectF r, float chamferTL, float chamferBR, Col fill, Col edge, float edgeWidth)
        {
            // Chamfers round to whole texels, and negative values count as no chamfer.
            int tl = Math.Max(0, (int)Math.Round(chamferTL));
            int br = Math.Max(0, (int)Math.Round(chamferBR));
            // The edge counts only when it is visible and has width, and any visible edge is at
            // least 1 texel thick.
            int ew = edge.A > 0f && edgeWidth > 0f ? Math.Max(1, (int)Math.Round(edgeWidth)) : 0;
            // Packs the three sizes into one key, 10 bits each for tl and br and the rest for the
            // edge; e.g. tl=6, br=4, ew=2 gives 6 | 4096 | 2097152 = 2101254.
            int key = tl | (br << 10) | (ew << 20);
            Texture2D fillTex, edgeTex;
            RectOffset border;
            // Builds on a cache miss or when the cached texture was destroyed; with no edge the
            // pair is still built with a 1-texel band, but the edge texture is not drawn then.
            if (!_fillTex.TryGetValue(key, out fillTex) || fillTex == null)
            {
                BuildPanelTextures(tl, br, Math.Max(1, ew), out fillTex, out edgeTex, out border);
                _fillTex[key] = fillTex; _edgeTex[key] = edgeTex; _borders[key] = border;
            }
            edgeTex = _edgeTex[key];
            border = _borders[key];

            Rect dst = ToRect(r);
            // The border tells the slicer how many texels on each side stay unscaled, so the
            // chamfers and outline keep their pixel size while the middle stretches to the panel.
            _panelStyle.border = border;
            // The style's texture is multiplied by GUI.backgroundColor, so pin it to white
            // and do the actual tinting with GUI.color.
            GUI.backgroundColor = Color.white;
            // Fill and edge are two passes over the same rect, with the edge on top.
            if (fill.A > 0f)
            {
                GUI.color = ToColor(fill);
                _panelStyle.normal.background = fillTex;
                _panelStyle.Draw(dst, false, false, false, false);
            }
            if (ew > 0)
            {
                GUI.color = ToColor(edge);
                _panelStyle.normal.background = edgeTex;
                _panelStyle.Draw(dst, false, false, false, false);
            }
        }

        public void Text(RectF r, string s, float size, Col c, TextAlign align, bool bold)
        {
            if (string.IsNullOrEmpty(s) || c.A <= 0f) return;
            // Styles are shared per size, so alignment and colour are set on every call before
            // drawing.
            GUIStyle style = Style(size, bold);
            style.alignment = align == TextAlign.Center ? TextAnchor.MiddleCenter
                            : align == TextAlign.Left ? TextAnchor.MiddleLeft : TextAnchor.MiddleRight;
            style.normal.textColor = ToColor(c);
            // Label text is also tinted by GUI.color, so it is reset to white and the colour comes
            // only from textColor.
            GUI.color = Color.white;
            _content.text = s;
            GUI.Label(ToRect(r), _content, style);
        }

        public float Measure(string s, float size, bool bold)
        {
            if (string.IsNullOrEmpty(s)) return 0f;
            _content.text = s;
            // Uses the same cached style as Text, so the width matches the drawn text; with
            // wrapping off it is the single-line width.
            return Style(size, bold).CalcSize(_content).x;
        }

        public void PushClip(RectF r)
        {
            // The rect is converted against the parent group's origin before that origin is
            // replaced; e.g. pushing (100,50) and then (120,60) opens the inner group at (20,10).
            GUI.BeginGroup(ToRect(r));
            _groups.Push(new Vector2(_ox, _oy));
            _ox = r.X; _oy = r.Y; // group r starts the child coordinate space
        }

        public void PopClip()
        {
            // An unmatched PopClip is ignored instead of ending a group that was never begun.
            if (_groups.Count == 0) return;
            GUI.EndGroup();
            Vector2 o = _groups.Pop();
            _ox = o.x; _oy = o.y;
        }

        public void Scanlines(RectF r, float period, Col c)
        {
            if (c.A <= 0f || period <= 0f) return;
            GUI.color = ToColor(c);
            // A tex-rect height of r.H / period repeats the 3-texel tile that many times, so each
            // tile spans period pixels with one lit third; e.g. r.H=90 and period=3 give 30 tiles
            // of one lit pixel row each.
            GUI.DrawTextureWithTexCoords(ToRect(r), _scan,
                new Rect(0f, 0f, 1f, r.H / period));
        }

        public void Stripes(RectF r, float period, Col c)
        {
            if (c.A <= 0f || period <= 0f) return;
            GUI.color = ToColor(c);
            // Both axes repeat once every period pixels, so the stripe pitch stays the same at any
            // rect size; bilinear filtering softens the stripe edges.
            GUI.DrawTextureWithTexCoords(ToRect(r), _stripes,
                new Rect(0f, 0f, r.W / period, r.H / period));
        }

        // ---- internals ---------------------------------------------------

        private Rect ToRect(RectF r)
        {
            // Converts absolute coordinates into the space of the current group.
            return new Rect(r.X - _ox, r.Y - _oy, r.W, r.H);
        }

        private static Color ToColor(Col c) { return new Color(c.R, c.G, c.B, c.A); }

        private GUIStyle Style(float size, bool bold)
        {
            // Sizes round to whole pixels with a minimum of 1; e.g. 14.4 bold gives px 14 and key
            // 29, and shares that style with 13.6 bold.
            int px = Math.Max(1, (int)Math.Round(size));
            int key = px * 2 + (bold ? 1 : 0);
            GUIStyle s;
            if (!_textStyles.TryGetValue(key, out s))
            {
                s = new GUIStyle();
                s.font = _font;
                s.fontSize = px;
                s.fontStyle = bold ? FontStyle.Bold : FontStyle.Normal;
                s.wordWrap = false;
                s.richText = false;
                // Overflow lets text draw past its rect instead of being cut at it.
                s.clipping = TextClipping.Overflow;
                _textStyles[key] = s;
            }
            return s;
        }

        private static Texture2D NewTex(int w, int h, FilterMode filter, TextureWrapMode wrap)
        {
            Texture2D t = new Texture2D(w, h, TextureFormat.ARGB32, false);
            t.filterMode = filter;
            t.wrapMode = wrap;
            // Textures with these flags are not saved and are not unloaded with scenes, so they
            // must be destroyed explicitly, which Release does.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        private void EnsureBasics()
        {
            if (_white == null)
            {
                _white = NewTex(1, 1, FilterMode.Point, TextureWrapMode.Clamp);
                _white.SetPixel(0, 0, Color.white);
                _white.Apply();
            }
            if (_scan == null)
            {
                // One 3-high repeating scanline: 1 lit row per 3, tiled at whatever
                // period the panel asks for.
                _scan = NewTex(1, 3, FilterMode.Point, TextureWrapMode.Repeat);
                _scan.SetPixel(0, 0, new Color(1f, 1f, 1f, 1f));
                _scan.SetPixel(0, 1, new Color(1f, 1f, 1f, 0f));
                _scan.SetPixel(0, 2, new Color(1f, 1f, 1f, 0f));
                _scan.Apply();
            }
            if (_stripes == null)
            {
                _stripes = NewTex(32, 32, FilterMode.Bilinear, TextureWrapMode.Repeat);
                for (int y = 0; y < 32; y++)
                    for (int x = 0; x < 32; x++)
                        _stripes.SetPixel(x, y, new Color(1f, 1f, 1f, ((x + y) % 32) < 16 ? 1f : 0f));
                _stripes.Apply();
            }
        }

        // One chamfered-rect coverage texture pair per (tl, br, edge width), drawn by the 9-slicer:
        // the fill texture is the chamfered shape, the edge texture is its outline band
        // edgeWidth thick.
        private static void BuildPanelTextures(int tl, int br, int ew,
            out Texture2D fill, out Texture2D edge, out RectOffset border)
        {
            int ou = Math.Max(tl, ew) + 2;   // outset amounts (the >=1px margin keeps straight
            int od = Math.Max(br, ew) + 2;   // edge rows/columns out of the slicer's blend)
            // Leaves a 2-texel middle strip between the two borders for the slicer to stretch;
            // e.g. tl=6, br=4, ew=2 gives ou=8, od=6 and a 16x16 texture.
            int size = ou + od + 2;
            fill = NewTex(size, size, FilterMode.Bilinear, TextureWrapMode.Clamp);
            edge = NewTex(size, size, FilterMode.Bilinear, TextureWrapMode.Clamp);
            for (int py = 0; py < size; py++)
            {
                for (int px = 0; px < size; px++)
                {
                    // Distances are measured from texel centres to each side of the texture.
                    float left = px + 0.5f, top = py + 0.5f;
                    float right = size - left, bottom = size - top;
                    // Distance to the diagonal cut line left + top = tl, scaled by 1/sqrt(2) into
                    // perpendicular pixels and positive inside the shape; with no chamfer a huge
                    // value keeps this corner from winning the min.
                    float cornerTL = tl > 0 ? (left + top - tl) * 0.70710677f : 1e6f;
                    float cornerBR = br > 0 ? (right + bottom - br) * 0.70710677f : 1e6f;
                    float signed = Math.Min(cornerTL, cornerBR);
                    // Coverage ramps linearly over one pixel around the cut, which antialiases the
                    // diagonal; signed 0 gives alpha 0.5.
                    float fillA = signed >= 0.5f ? 1f : (signed <= -0.5f ? 0f : signed + 0.5f);
                    // Distance to the nearest outer boundary, whether a straight side or a
                    // chamfer.
                    float dist = Math.Min(Math.Min(left, right), Math.Min(top, bottom));
                    dist = Math.Min(dist, signed);
                    // The band is opaque within ew pixels of the boundary and fades over the next
                    // pixel; multiplying by fillA below keeps it inside the shape.
                    float edgeA = ew + 0.5f - dist;
                    edgeA = edgeA < 0f ? 0f : (edgeA > 1f ? 1f : edgeA);
                    int outY = size - 1 - py;  // rows stored bottom-up; texture v runs bottom-up
                    fill.SetPixel(px, outY, new Color(1f, 1f, 1f, fillA));
                    edge.SetPixel(px, outY, new Color(1f, 1f, 1f, fillA * edgeA));
                }
            }
            fill.Apply(); edge.Apply();
            // RectOffset takes left, right, top, bottom: the top and left sides keep ou texels and
            // the bottom and right sides keep od, matching the corners they hold.
            border = new RectOffset(ou, od, ou, od);
        }

        public void Release()
        {
            // Text styles stay cached because they own none of the generated textures.
            foreach (Texture2D t in _fillTex.Values) if (t != null) UnityEngine.Object.Destroy(t);
            foreach (Texture2D t in _edgeTex.Values) if (t != null) UnityEngine.Object.Destroy(t);
            _fillTex.Clear(); _edgeTex.Clear(); _borders.Clear();
            if (_white != null) UnityEngine.Object.Destroy(_white);
            if (_scan != null) UnityEngine.Object.Destroy(_scan);
            if (_stripes != null) UnityEngine.Object.Destroy(_stripes);
        }
    }
}
