/*
 * A static mailbox that other code pushes HUD values into (ball speed, timer, song title, release
 * state) and that FeedSource and the HUD read back. Each speed, timer or release push records
 * Time.unscaledTime, so reads can reject values that have gone stale. Speed and timer count as
 * live for one second after their last set, release state for half a second. The song has no
 * timestamp and stays valid until it is set to null or empty.
 */
namespace NeonHud;

using UnityEngine;

public static class NeonHudFeed
{
    private static float _speed;
    private static float _timer;
    private static string _song;
    /// <summary>
    /// The -100 start makes speed and timer reads stale until their setter has run at least once.
    /// </summary>
    private static float _speedAt = -100f;
    private static float _timerAt = -100f;

    private static float _relProgress;
    private static int _relFrames = -1;
    private static bool _relActive;
    private static bool _relReduced;
    private static float _relAt = -100f;

    public static void SetBallSpeed(float speed) { _speed = speed; _speedAt = Time.unscaledTime; }
    public static void SetTimer(float seconds)   { _timer = seconds; _timerAt = Time.unscaledTime; }
    public static void SetSong(string title)     { _song = title; }

    public static void SetRelease(float progress, int framesLeft, bool reduced)
    {
        _relActive = true; _relProgress = progress; _relFrames = framesLeft; _relReduced = reduced; _relAt = Time.unscaledTime;
    }

    /// <summary>
    /// Only the active flag changes; the last progress, frame count and reduced flag stay and are
    /// still handed out by TryGetRelease.
    /// </summary>
    public static void SetNoRelease() { _relActive = false; _relAt = Time.unscaledTime; }

    internal static bool TryGetRelease(out bool active, out float progress, out int framesLeft, out bool reduced)
    {
        active = _relActive; progress = _relProgress; framesLeft = _relFrames; reduced = _relReduced;
        // The outputs are always filled; the return value only says whether SetRelease or
        // SetNoRelease ran within the last 0.5 s of unscaled time.
        return Time.unscaledTime - _relAt < 0.5f;
    }

    internal static bool TryGet(ValueKind kind, out object value)
    {
        float now = Time.unscaledTime;
        switch (kind)
        {
            case ValueKind.Speed: value = _speed; return now - _speedAt < 1f;
            case ValueKind.Timer: value = _timer; return now - _timerAt < 1f;
            // Every kind other than Speed or Timer reads the song title.
            default:              value = _song;  return !string.IsNullOrEmpty(_song);
        }
    }
}
