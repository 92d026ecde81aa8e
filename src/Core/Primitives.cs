namespace NeonHud.Core;

/// <summary>
/// Backend target for the HUD painters. All geometry is in pixels, origin top-left, and calls draw
/// in the order they are made.
/// </summary>
public interface ICanvas
{
    void Fill(RectF r, Col c);
    /// <summary>
    /// Chamfers cut the top-left and bottom-right corners by the given pixel amounts.
    /// </summary>
    void Panel(RectF r, float chamferTL, float chamferBR, Col fill, Col edge, float edgeWidth);
    void Text(RectF r, string s, float size, Col c, TextAlign align, bool bold);
    float Measure(string s, float size, bool bold);
    void PushClip(RectF r);
    void PopClip();
    void Scanlines(RectF r, float period, Col c);
    void Stripes(RectF r, float period, Col c);
}

public enum TextAlign { Left, Center, Right }

/// <summary>Axis-aligned rectangle in pixels.</summary>
public struct RectF
{
    public float X, Y, W, H;
    public RectF(float x, float y, float w, float h) { X = x; Y = y; W = w; H = h; }

    public float Right => X + W;
    public float Bottom => Y + H;

    /// <summary>
    /// There is no clamp, so an inset larger than half the size yields a negative width or height.
    /// </summary>
    public RectF Inset(float d) => new RectF(X + d, Y + d, W - 2f * d, H - 2f * d);
    public RectF Shift(float dx, float dy) => new RectF(X + dx, Y + dy, W, H);
}
