/*
 * Drives the whole plugin through Harness: each test writes settings text, loads the plugin, steps
 * frames, and checks the log, the drawn labels, or the plugin's private HudState and settings.
 * Values set through h.Settings take effect on the next frame, so one test can step through
 * several cases. F7 brings a hidden HUD back and restores the vanilla objects it hid.
 */
using System.IO;
using System.Linq;
using GameplayEntities;
using LLHandlers;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace NeonHud.Tests
{
    /// <summary>The plugin's branches and error paths, through the plugin as it is joined.</summary>
    public class PluginTests
    {
        [Fact]
        public void AwakeFailure_IsLoggedAndDisablesThePlugin()
        {
            using var h = new Harness();
            // A directory where the settings file belongs makes startup fail. The plugin logs the
            // error, disables itself and draws nothing, even with F10 pressed.
            Directory.CreateDirectory(h.CfgPath);
            var plugin = h.Load();
            h.Frames(1, KeyCode.F10);

            Assert.Contains("[Error:NeonHUD] NeonHUD failed to start", h.Log);
            Assert.False(plugin.enabled);
            Assert.Empty(Host.Drawn);
        }

        [Fact]
        public void PaintError_HidesTheHudUntilToggled()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\n[Data]\nReleaseSource = none");
            h.Load();
            h.Frames(1);
            // A null ReleaseUnit makes painting throw. The HUD then stays hidden even after the
            // value is restored, until F7 shows it again.
            h.State.ReleaseUnit = null;
            h.Frames(1);
            Assert.Contains("HUD paint failed, hiding HUD", h.Log);
            h.State.ReleaseUnit = "";
            h.Frames(1);
            Assert.Empty(Host.Drawn);
            h.Frames(1, KeyCode.F7);
            Assert.Contains("NOW PLAYING", h.Texts);
        }

        [Fact]
        public void Visibility_FollowsMatchTypeScenesAndEnabled()
        {
            // An unknown MatchScreenType does not hide the HUD, and its warning appears only once
            // over 40 frames.
            using (var h = new Harness("[General]\nMatchScreenType = No.Such.Screen"))
            {
                h.Load();
                h.Frames(40);
                Assert.Contains("NOW PLAYING", h.Texts);
                Assert.Single(System.Text.RegularExpressions.Regex.Matches(h.Log, "Match type 'No.Such.Screen' not found"));
            }
            // Scene names match regardless of case ("arena" hits Arena), and HideInScenes wins
            // over ShowInScenes. Each check waits 31 frames after the scene change.
            using (var h = new Harness("[General]\nOnlyInMatch = false\nShowInScenes = Stadium, Arena\nHideInScenes = Arena"))
            {
                h.Load();
                SceneManager.LoadScene("Menu");
                h.Frames(1);
                Assert.Empty(Host.Drawn);
                SceneManager.LoadScene("Stadium");
                h.Frames(31);
                Assert.NotEmpty(Host.Drawn);
                SceneManager.LoadScene("arena");
                h.Frames(31);
                Assert.Empty(Host.Drawn);
            }
            using (var h = new Harness("[General]\nOnlyInMatch = false\nEnabled = false"))
            {
                h.Load();
                h.Frames(1, KeyCode.F10);
                Assert.Empty(Host.Drawn);
            }
        }

        [Fact]
        public void Placement_KeepsTheFullHudWithinTheScreen()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\nLayout = Full\nScale = 2\nOffsetY = 0");
            // Scale 2 on a 1000-pixel screen is cut to 980/1240: 10-pixel margins on each side
            // leave 980 pixels for the Full layout.
            Screen.width = 1000;
            h.Load();
            h.Frames(1);
            Assert.Equal(10f, Host.Drawn.Min(d => d.Rect.x), 1);
            var footer = h.Label("NEONHUD v1.5 // LLB");
            Assert.Equal(990f, footer.Rect.x + footer.Rect.width, 1);
            Assert.Equal(1080f - 282f * 980f / 1240f + (50f + 230f) * 980f / 1240f, footer.Rect.y + footer.Rect.height, 1);
        }

        [Fact]
        public void SpeedTiers_FollowTheSettings()
        {
            // static:30 is above the heating tier of 10 and static:5 is below it; "none" shows NO
            // LINK instead of a tier.
            using var h = new Harness("[General]\nOnlyInMatch = false\n[Data]\nSpeedSource = static:30\nSpeedTierHeating = 10");
            h.Load();
            h.Frames(1);
            Assert.Contains("> HEATING", h.Texts);
            h.Settings.SpeedSource.Value = "static:5";
            h.Frames(1);
            Assert.Contains("> CRUISE", h.Texts);
            h.Settings.SpeedSource.Value = "none";
            h.Frames(1);
            Assert.Contains("NO LINK", h.Texts);
        }

        [Fact]
        public void Timer_TextElapsedAndCountUp()
        {
            // static:1:30 is 90 s, doubled by TimerMultiplier to "3:00". Because that first source
            // answers, elapsed is not used and the mode is CFG.
            using var h = new Harness("[General]\nOnlyInMatch = false\n[Data]\nTimerSource = static:1:30|elapsed\nTimerMultiplier = 2");
            h.Load();
            h.Frames(1);
            Assert.Equal("3:00", h.State.TimerText);
            Assert.Equal("MODE CFG", h.State.ModeLabel);

            // About 0.75 s of frames after the reload, doubled to 1.5 s, shows "0:01", because
            // counting up rounds down.
            h.Settings.TimerSource.Value = "elapsed";
            SceneManager.LoadScene("Stadium");
            h.Frames(45);
            Assert.Equal("0:01", h.State.TimerText);
            Assert.Equal("MODE ELAPSED", h.State.ModeLabel);
            Assert.False(Harness.Painted("#C147FF"));
        }

        [Fact]
        public void Song_FallsBackFromTheLabelToTheGameAudioAndScene()
        {
            using var h = new Harness();
            h.Load();
            h.BuildMatch();
            // With the track label empty, the song comes from AudioHandler.currentMusic, cleaned
            // by Pretty.Name.
            h.Hud.lbTrack.text = "";
            AudioHandler.currentMusic = "bgm_BossFight_loop";
            h.Frames(1);
            Assert.Equal(("BOSS FIGHT", "SRC:GAME"), (h.State.Song, h.State.SourceLabel));

            AudioHandler.currentMusic = null;
            // With no current music the playing AudioSources are read, and the looping clip wins
            // over the longer one.
            var clips = new[] { ("bgm_Short", 20f, false), ("bgm_Long", 100f, false), ("bgm_LoopingOne", 60f, true) };
            foreach (var (name, length, loop) in clips)
            {
                var a = new GameObject(name).AddComponent<AudioSource>();
                a.clip = new AudioClip { name = name, length = length };
                a.loop = loop;
                a.isPlaying = true;
            }
            h.Frames(1);
            Assert.Equal(("LOOPING ONE", "SRC:AUDIO"), (h.State.Song, h.State.SourceLabel));

            // With nothing playing, the scene name shows after 61 frames.
            foreach (var a in Object.FindObjectsOfType(typeof(AudioSource))) ((AudioSource)a).isPlaying = false;
            h.Frames(61);
            Assert.Equal(("STADIUM", "SRC:SCENE"), (h.State.Song, h.State.SourceLabel));

            // A filled track label is used again, and its long title is drawn in full,
            // upper-cased, in two labels.
            h.Hud.lbTrack.text = "A Title Far Too Long For The Compact Song Panel";
            h.Frames(1);
            Assert.Equal(2, h.Texts.Count(t => t == "A TITLE FAR TOO LONG FOR THE COMPACT SONG PANEL"));
        }

        [Fact]
        public void Release_OffClearsAndWithoutDataShowsNoLink()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\n[Data]\nReleaseSource = feed");
            h.Load();
            h.Frames(1);
            Assert.Contains("NO LINK", h.Texts);
            // A fraction of 0.456 with -1 frames shows "45" percent, cut rather than rounded.
            // After SetNoRelease, STANDBY shows within 20 frames.
            NeonHudFeed.SetRelease(0.456f, -1, false);
            h.Frames(1);
            Assert.Equal(("45", "%"), (h.State.ReleaseReadout, h.State.ReleaseUnit));
            Assert.Contains("HITSTUN", h.Texts);
            NeonHudFeed.SetNoRelease();
            h.Frames(20);
            Assert.Contains("STANDBY", h.Texts);

            NeonHudFeed.SetRelease(0.9f, 3, false);
            // Turning ReleaseMeter off clears the release state even while the feed reports one.
            h.Settings.ReleaseMeter.Value = false;
            h.Frames(1);
            Assert.False(h.State.HasRelease);
            Assert.DoesNotContain("STANDBY", h.Texts);
        }

        [Fact]
        public void PlayerCards_FullLayoutNamesMirroredAndSwitchedOff()
        {
            using var h = new Harness("[General]\nLayout = Full");
            h.Load();
            h.BuildMatch();
            h.Frames(1);
            // In the Full layout each name is drawn once, with player 0 left of x 960 and player 1
            // right of it.
            Assert.Single(h.Texts, "NAME0");
            Assert.True(h.Label("NAME1").Rect.x > 960f);
            Assert.True(h.Label("NAME0").Rect.x < 960f);

            h.Settings.PlayerCards.Value = false;
            h.Frames(1);
            Assert.DoesNotContain("RAPTOR", h.Texts);
            Assert.False(h.State.Players[0].Present);
        }

        [Fact]
        public void HideLists_PlayerPanelsOnlyWithCardsAndExtraObjectsByPath()
        {
            // lbTrack, named by path, and the boom box are hidden by zero scale. The player panels
            // keep scale one because cards are off, and F7 restores the track label's scale.
            using var h = new Harness("[General]\nHideVanillaHud = true\nHideVanillaObjects = ScreenGameHud/lbTrack\n[PlayerCards]\nEnabled = false");
            h.Load();
            h.BuildMatch();
            h.Frames(1);
            Assert.Equal(Vector3.zero, h.Hud.lbTrack.transform.localScale);
            Assert.Equal(Vector3.zero, h.Hud.rtBoomBox.localScale);
            Assert.Equal(Vector3.one, h.Hud.playerInfos[0].transform.localScale);

            h.Frames(1, KeyCode.F7);
            Assert.Equal(Vector3.one, h.Hud.lbTrack.transform.localScale);
        }

        [Fact]
        public void Font_FallsBackToAnOsFont()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\nFontName = Mono Sans");
            // Mono Sans exists only as an OS font, so the label takes it from there and logs no
            // not-found warning.
            Host.OsFonts.Add("Mono Sans");
            h.Load();
            h.Frames(1);
            Assert.Equal("Mono Sans", h.Label("NOW PLAYING").Font);
            Assert.DoesNotContain("not found", h.Log);
        }
    }
}
