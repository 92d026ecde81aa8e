using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace NeonHud.Tests
{
    public class JobTests
    {
        [Fact]
        public void J1_LoadLogsAndWritesEverySettingThenDemoDraws()
        {
            using var h = new Harness();
            var plugin = h.Load();

            Assert.Contains("[Info:NeonHUD] NeonHUD 1.5.0 loaded. F7 toggle", h.Log);
            Assert.True(plugin.enabled);
            string cfg = h.Cfg;
            foreach (var key in new[] { "Enabled = true", "Layout = Compact", "Scale = 1", "ToggleKey = F7", "SpeedSource = feed|find:LLScreen.ScreenGameHud::shownSpeedTarget", "TeamGreen = #39FF5A", "SpeedBarMax = 600", "ConfigVersion = 3" })
                Assert.Contains(key, cfg);
            Assert.Contains("## Master switch.", cfg);
            Assert.Contains("# Default value: 12", cfg);
            Assert.Equal(70, cfg.Split('\n').Count(l => l.Contains(" = ")));

            h.Frames(1, KeyCode.F10);
            Assert.Contains("NOW PLAYING", h.Texts);
            Assert.Contains("OUTSKIRTS  //  DEMO SIGNAL  //  NEONHUD", h.Texts);
        }
    }
}
