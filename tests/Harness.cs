/*
 * Gives each test a fresh world: the constructor clears the shared statics of the game and host,
 * points BepInEx at a new temporary folder, and writes any settings text before Load adds the
 * plugin. Because these statics are shared, the assembly turns off parallel test runs. BuildMatch
 * fills the statics with a two-player match, and Frames drives the host one frame at a time. The
 * read-only helpers inspect what the last frame drew or the plugin's private state, and Dispose
 * resets the host and removes the folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using GameplayEntities;
using LLHandlers;
using LLScreen;
using NeonHud.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonHud.Tests
{
    /// <summary>
    /// The host's part for a test: a fresh engine, game and BepInEx folder, settings lines written
    /// before the plugin loads, and the plugin added to a GameObject as BepInEx's loader does.
    /// </summary>
    internal sealed class Harness : IDisposable
    {
        public readonly string Root;
        public NeonHudPlugin Plugin;
        public ScreenGameHud Hud;
        public GetHitBallEntity Ball;
        public PlayerEntity[] Players;

        public Harness(string cfg = null)
        {
            Host.Reset();
            NeonHudFeed.SetSong(null);
            ScreenGameHud.instance = null;
            ScreenGameHud.hitStunEntity = null;
            ScreenGameHud.hitStunReduced = false;
            BallHandler.instance = null;
            AudioHandler.currentMusic = null;
            World.state = World.State.NONE;
            World.FDELTA_TIME = default;
            World.timeLeftSecs = 0;
            JOMBNFKIHIC.GIGAKBJGFDI = null;
            NCMFHODLNAJ.GIGAKBJGFDI = null;
            // Root is a BepInEx folder inside a fresh GUID directory; that directory is what
            // Dispose deletes.
            Root = Path.Combine(Path.GetTempPath(), "neonhud-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Paths.BepInExRootPath = Root;
            if (cfg != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                // ConfigVersion 3 is appended unless the text already names a version, so
                // HudConfig's migration leaves the test's settings as written. Migration tests
                // give their own version.
                File.WriteAllText(CfgPath, cfg.Contains("ConfigVersion") ? cfg : cfg + "\n[Internal]\nConfigVersion = 3\n");
            }
        }

        public string CfgPath { get { return Path.Combine(Paths.ConfigPath, "NeonHUD.cfg"); } }
        public string Cfg { get { return File.ReadAllText(CfgPath); } }
        public string Log { get { var p = Path.Combine(Root, "LogOutput.log"); return File.Exists(p) ? File.ReadAllText(p) : ""; } }

        public NeonHudPlugin Load()
        {
            Plugin = new GameObject("BepInEx_Manager").AddComponent<NeonHudPlugin>();
            return Plugin;
        }

        /// <summary>
        /// Multiplies by 2^32 into FixedPointInt's raw value, and the cast drops any remaining
        /// fraction; Fix(100) is raw 100 × 2^32.
        /// </summary>
        public static FixedPointInt Fix(double value) { return new FixedPointInt((long)(value * 4294967296.0)); }

        /// <summary>A match in the game's stand-in: the HUD screen, two players, a ball and the singletons.</summary>
        public void BuildMatch()
        {
            // Reader tests rely on these values: hp 80, energy 100 and 3 stocks, player i on
            // (Team)i with character (Character)i, and names wrapped in <b> tags. Tests that null
            // the singletons or change World must do so after this call.
            SceneManager.LoadScene("Stadium");
            var go = new GameObject("ScreenGameHud");
            Hud = ScreenGameHud.instance = go.AddComponent<ScreenGameHud>();
            Hud.shownSpeedTarget = 142;
            Hud.lbTrack = Child(go, "lbTrack").AddComponent<TextLabel>();
            Hud.lbTrack.text = "Subway Rush";
            Hud.rtBoomBox = Child(go, "BoomBox").transform;
            Players = new PlayerEntity[2];
            for (int i = 0; i < 2; i++)
            {
                var info = Child(go, "PlayerInfo" + i).AddComponent<GameHudPlayerInfo>();
                info.lbName = info.gameObject.AddComponent<TextLabel>();
                info.lbName.text = "<b>Name" + i + "</b>";
                Players[i] = new GameObject("Player" + i).AddComponent<PlayerEntity>();
                Players[i].character = (Character)i;
                Players[i].playerData = new PlayerData { hp = Fix(80), energy = 100, stocks = 3, team = (Team)i };
                info.shownPlayer = new Player { JCCIAMJEODH = Players[i] };
                Hud.playerInfos[i] = info;
            }
            Ball = new GameObject("Ball").AddComponent<GetHitBallEntity>();
            ScreenGameHud.hitStunEntity = Ball;
            BallHandler.instance = new BallHandler();
            BallHandler.instance.balls.Add(Ball);
            World.FDELTA_TIME = Fix(1.0 / 60.0);
            World.state = World.State.GAME;
            World.timeLeftSecs = 100;
            JOMBNFKIHIC.GIGAKBJGFDI = new JOMBNFKIHIC();
            NCMFHODLNAJ.GIGAKBJGFDI = new NCMFHODLNAJ();
        }

        private static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.parent = parent.transform;
            return go;
        }

        /// <summary>Steps frames at 60 fps, pressing the keys in the first of them.</summary>
        public void Frames(int n, params KeyCode[] keys)
        {
            // Keys are pressed once, before the loop, so only the first frame sees them.
            foreach (var k in keys) Host.Press(k);
            for (int i = 0; i < n; i++) Host.Frame(1f / 60f);
        }

        public string[] Texts { get { return Host.Drawn.Where(d => d.Kind == "label").Select(d => d.Text).ToArray(); } }

        /// <summary>Whether the last frame drew anything in this colour (alpha aside).</summary>
        public static bool Painted(string hex)
        {
            // An unreadable hex falls back to black. Any draw whose RGB matches to within 0.001
            // counts.
            var c = Col.FromHex(hex, Col.Black);
            return Host.Drawn.Any(d => System.Math.Abs(d.Color.r - c.R) < 1e-3f && System.Math.Abs(d.Color.g - c.G) < 1e-3f && System.Math.Abs(d.Color.b - c.B) < 1e-3f);
        }

        /// <summary>
        /// First throws when no label has exactly this text.
        /// </summary>
        public Drawn Label(string text) { return Host.Drawn.First(d => d.Kind == "label" && d.Text == text); }

        public HudState State { get { return (HudState)Private("_state"); } }

        /// <summary>The plugin's settings object, as the plugin holds it.</summary>
        public HudConfig Settings { get { return (HudConfig)Private("_cfg"); } }

        private object Private(string field)
        {
            // Load must have run so that Plugin is set; a wrong field name leaves GetField null
            // and this call throws.
            return typeof(NeonHudPlugin).GetField(field, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin);
        }

        public void Dispose()
        {
            Host.Reset();
            Paths.BepInExRootPath = null;
            // Deletes Root's parent, the per-test GUID folder, with all its contents.
            if (Directory.Exists(Root)) Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
