using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using NeonHud;
using NeonHud.Core;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NeonHud.Tests
{
    /// <summary>The host's part for a test: a fresh engine and BepInEx folder, the plugin loaded as BepInEx does.</summary>
    internal sealed class Harness : IDisposable
    {
        public readonly string Root;
        public NeonHudPlugin Plugin;

        public Harness(string cfg = null)
        {
            Host.Reset();
            NeonHudFeed.SetSong(null);
            Root = Path.Combine(Path.GetTempPath(), "neonhud-" + Guid.NewGuid().ToString("N"), "BepInEx");
            Paths.BepInExRootPath = Root;
            if (cfg != null)
            {
                Directory.CreateDirectory(Paths.ConfigPath);
                File.WriteAllText(CfgPath, cfg);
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

        /// <summary>Steps frames at 60 fps, pressing the keys in the first of them.</summary>
        public void Frames(int n, params KeyCode[] keys)
        {
            foreach (var k in keys) Host.Press(k);
            for (int i = 0; i < n; i++) Host.Frame(1f / 60f);
        }

        public string[] Texts { get { return Host.Drawn.Where(d => d.Kind == "label").Select(d => d.Text).ToArray(); } }

        public HudState State { get { return (HudState)typeof(NeonHudPlugin).GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Plugin); } }

        public void Dispose()
        {
            Host.Reset();
            Paths.BepInExRootPath = null;
            Directory.Delete(Path.GetDirectoryName(Root), true);
        }
    }
}
