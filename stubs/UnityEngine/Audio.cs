// Stand-in for UnityEngine.AudioSource, AudioClip and AudioListener. Not the engine: nothing is
// played; the host sets which clips play and what the listener hears (Host.SetAudio).
using System;

namespace UnityEngine
{
    public enum FFTWindow { Rectangular, Triangle, Hamming, Hanning, Blackman, BlackmanHarris }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool isPlaying { get; set; }
        public bool loop { get; set; }
    }

    public static class AudioListener
    {
        public static void GetSpectrumData(float[] samples, int channel, FFTWindow window) { CopyOut(Host.Spectrum, samples); }

        public static void GetOutputData(float[] samples, int channel) { CopyOut(Host.Output, samples); }

        private static void CopyOut(float[] from, float[] samples)
        {
            Array.Clear(samples, 0, samples.Length);
            Array.Copy(from, samples, Math.Min(from.Length, samples.Length));
        }
    }
}
