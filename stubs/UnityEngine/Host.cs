// Stand-in for the engine's player loop, Time, Input, Screen, Application and SceneManager.
// Not the engine: Host is the host's side of it. The host steps frames, presses keys, loads
// scenes, sets the screen and what the audio listener hears, and reads what each frame drew.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>One thing a frame drew: a texture, a styled box or a label, with its absolute rect.</summary>
    public sealed class Drawn
    {
        public string Kind;      // "texture", "box" or "label"
        public Rect Rect;
        public Color Color;
        public string Text;
        public int FontSize;
        public string Font;
        public FontStyle FontStyle;
    }

    public static class Host
    {
        internal static readonly HashSet<KeyCode> Pressed = new HashSet<KeyCode>();
        internal static float[] Spectrum = new float[0];
        internal static float[] Output = new float[0];
        internal static readonly List<Drawn> Records = new List<Drawn>();

        /// <summary>The draws of the last frame's OnGUI, in order.</summary>
        public static IReadOnlyList<Drawn> Drawn { get { return Records; } }

        /// <summary>Font names that Font.CreateDynamicFontFromOSFont finds on this machine.</summary>
        public static readonly HashSet<string> OsFonts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One frame: time moves by dt, then Update, LateUpdate and a Repaint OnGUI run on the enabled
        /// behaviours of active objects, and the keys pressed for this frame are let go.
        /// </summary>
        public static void Frame(float dt)
        {
            Time.unscaledTime += dt;
            Time.unscaledDeltaTime = dt;
            Time.deltaTime = dt;
            Time.timeSinceLevelLoad += dt;
            Time.frameCount++;
            Broadcast("Update");
            Broadcast("LateUpdate");
            Records.Clear();
            GUI.StartFrame();
            Event.current = new Event { type = EventType.Repaint };
            Broadcast("OnGUI");
            Event.current = null;
            Pressed.Clear();
        }

        /// <summary>Presses a key for the next frame: down in that frame, and held through it.</summary>
        public static void Press(KeyCode key) { Pressed.Add(key); }

        /// <summary>What the audio listener gives back from now on: spectrum bins and output samples.</summary>
        public static void SetAudio(float[] spectrum, float[] output)
        {
            Spectrum = spectrum ?? new float[0];
            Output = output ?? new float[0];
        }

        /// <summary>Destroys every object and puts keys, screen, scene and audio back to their start. Time goes on.</summary>
        public static void Reset()
        {
            foreach (var go in Object.Live.OfType<GameObject>().Where(g => g.transform.parent == null).ToList()) Object.Destroy(go);
            foreach (var o in Object.Live.ToList()) Object.Destroy(o);
            Pressed.Clear();
            Records.Clear();
            OsFonts.Clear();
            SetAudio(null, null);
            Screen.width = 1920;
            Screen.height = 1080;
            SceneManagement.SceneManager.LoadScene("");
        }

        /// <summary>Sends a message to each enabled behaviour on an active object, checked as its turn comes.</summary>
        private static void Broadcast(string message)
        {
            foreach (var b in Object.Live.OfType<MonoBehaviour>().ToList())
                if (b != null && b.enabled && b.gameObject.activeInHierarchy) Call(b, message);
        }

        /// <summary>Calls an engine message (Awake, Update, OnGUI, ...) if the object's class has one.</summary>
        internal static void Call(object target, string message)
        {
            for (Type t = target.GetType(); t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(target, null); }
                catch (TargetInvocationException e) { Console.Error.WriteLine(e.InnerException); }
                return;
            }
        }

        internal static void Record(Drawn d)
        {
            if (Event.current != null) Records.Add(d);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static float timeSinceLevelLoad { get; internal set; }
        public static int frameCount { get; internal set; }
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) { return Host.Pressed.Contains(key); }
        public static bool GetKey(KeyCode key) { return Host.Pressed.Contains(key); }
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string unityVersion { get { return "stand-in"; } }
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
        private static Scene _active = new Scene { name = "" };

        public static Scene GetActiveScene() { return _active; }

        /// <summary>Makes the named scene the active one; level time starts again.</summary>
        public static void LoadScene(string sceneName)
        {
            _active = new Scene { name = sceneName };
            Time.timeSinceLevelLoad = 0f;
        }
    }
}
