/*
 * Small float helpers: the clamps used across the HUD, and an integer hash whose result feeds a
 * 0..1 value.
 */
namespace NeonHud.Core;

internal static class HudMath
{
    public static float Clamp01(float v) => v < 0f ? 0f : v > 1f ? 1f : v;
    public static float Clamp(float v, float lo, float hi) => v < lo ? lo : v > hi ? hi : v;

    // Integer bit-mix hash; Hash01 maps it to 0..1.
    public static uint Hash(uint x)
    {
        x ^= x >> 16;
        x *= 0x7feb352dU;
        x ^= x >> 15;
        x *= 0x846ca68bU;
        x ^= x >> 16;
        return x;
    }

    /// <summary>
    /// Keeps the low 24 bits and divides by 2^24−1, so both 0 and 1 can come out.
    /// </summary>
    public static float Hash01(uint x) => (Hash(x) & 0xffffff) / 16777215f;
}
