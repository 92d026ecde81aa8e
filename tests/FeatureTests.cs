/*
 * Runs NeonHUD end to end through a Harness. Each test creates one with optional .cfg text, loads
 * the plugin, may build a match, and steps frames with chosen keys pressed. It then checks the
 * log, the rewritten .cfg, the recorded draws (Host.Drawn, Texts, Label) or the plugin's State.
 * Every Harness is created with using, so its Dispose runs at the end of each test. Static game
 * values such as World.timeLeftSecs and ScreenGameHud.hitStunReduced are set directly by the
 * tests.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using LLScreen;
using NeonHud.Core;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using static NeonHud.Tests.Harness;

namespace NeonHud.Tests
{
    /// <summary>One test a feature, through the plugin as BepInEx and the game join it.</summary>
    public class FeatureTests
    {
        [Fact]
        public void LoadLogsAndWritesEverySettingThenDemoDraws()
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
            // Counts the lines that hold " = ", one per bound setting unless a description also
            // contains one, so adding or removing a setting changes this number.
            Assert.Equal(70, cfg.Split('\n').Count(l => l.Contains(" = ")));

            // F10 switches to demo mode, which draws even though no match has been built.
            h.Frames(1, KeyCode.F10);
            Assert.Contains("NOW PLAYING", h.Texts);
            Assert.Contains("OUTSKIRTS  //  DEMO SIGNAL  //  NEONHUD", h.Texts);
        }

        [Fact]
        public void OldConfigIsUpgradedAndTypedValuesStay()
        {
            // A version-0 file with settings in their old forms. The assertions below expect the
            // game source chains to be replaced by the HudConfig LLB defaults, while user choices
            // such as Title and SongSource are kept.
            using var h = new Harness("[General]\nVanillaHudElements = find:LLScreen.ScreenGameHud::imtextSpeed; find:LLScreen.ScreenGameHud::imtextTime; find:LLScreen.ScreenGameHud::lbTrack\n" +
                "HideVanillaObjects = find:LLScreen.ScreenGameHud\n[Theme]\nTitle = MY LEAGUE\n[Data]\nSpeedSource = feed\nTimerSource = feed|elapsed\n" +
                "SongSource = static:MINE\nTimerCountsDown = false\n[Internal]\nConfigVersion = 0\n");
            h.Load();

            string cfg = h.Cfg;
            Assert.Contains("ConfigVersion = 3", cfg);
            Assert.Contains("SpeedSource = " + HudConfig.LlbSpeed + "\n", cfg);
            Assert.Contains("TimerSource = " + HudConfig.LlbTimer + "\n", cfg);
            Assert.Contains("VanillaHudElements = " + HudConfig.LlbVanillaHud + "\n", cfg);
            // The old hide-object list is emptied rather than carried over.
            Assert.Contains("HideVanillaObjects = \n", cfg);
            // The upgrade sets this back to true, even though the old file said false.
            Assert.Contains("TimerCountsDown = true", cfg);
            Assert.Contains("SongSource = static:MINE\n", cfg);
            Assert.Contains("Title = MY LEAGUE\n", cfg);
        }

        [Fact]
        public void ShowsOnlyInAMatchWhereTheAnchorAndOffsetsPlaceIt()
        {
            using var h = new Harness("[General]\nAnchor = Top\nOffsetX = 10\nOffsetY = 20");
            h.Load();
            h.Frames(2);
            // Without a match, nothing at all is recorded.
            Assert.Empty(Host.Drawn);

            h.BuildMatch();
            h.Frames(40);
            var label = h.Label("NOW PLAYING");
            // The Top anchor centres a 640-wide panel on a 1920-wide screen: (1920 - 640) / 2 =
            // 640, plus OffsetX 10 and a 6 px inset gives x = 656. For y, OffsetY 20 plus 30 gives
            // 50.
            Assert.Equal((1920 - 640) / 2 + 10 + 6, label.Rect.x, 3);
            Assert.Equal(20 + 30, label.Rect.y, 3);
        }

        [Fact]
        public void BallSpeedIsScaledWithTierAndPeak()
        {
            using var h = new Harness("[Data]\nSpeedMultiplier = 2");
            h.Load();
            h.BuildMatch();
            h.Frames(1);

            // 284 divided by SpeedMultiplier 2 means the match reports 142. The scaled value is
            // both the peak and inside the CRITICAL tier.
            Assert.Equal(284f, h.State.Speed);
            Assert.Contains("PEAK 284", h.Texts);
            Assert.Contains("!! CRITICAL !!", h.Texts);
        }

        [Fact]
        public void MatchTimerCountsDownAndWarnsInRed()
        {
            using var h = new Harness();
            h.Load();
            h.BuildMatch();
            World.timeLeftSecs = 45;
            h.Frames(1);
            Assert.Equal("0:45", h.State.TimerText);
            Assert.Equal("MODE MATCH", h.State.ModeLabel);
            // #C147FF appears only once time is low: it is absent at 45 s left and present at 25 s
            // left.
            Assert.False(Painted("#C147FF"));

            World.timeLeftSecs = 25;
            h.Frames(1);
            Assert.Equal("0:25", h.State.TimerText);
            Assert.True(Painted("#C147FF"));
        }

        [Fact]
        public void NowPlayingIsTheGamesTrackLabelCleaned()
        {
            using var h = new Harness("[General]\nLayout = Full");
            h.Load();
            h.BuildMatch();
            h.Hud.lbTrack.text = "<color=red>Subway Rush</color>\nThe  Band";
            h.Frames(1);

            // Tags are stripped, the newline becomes " // ", double spaces collapse to one, and
            // the text is upper-cased.
            Assert.Contains("SUBWAY RUSH // THE BAND", h.Texts);
            Assert.Contains("SRC:GAME", h.Texts);
        }

        [Fact]
        public void SourceChainDropsUnknownEntriesAndFollowsMemberPaths()
        {
            // The chain is tried left to right. warp:9 is unknown and only logged, then the find:
            // path reads player 1's energy (77), so static:5 is never reached.
            using var h = new Harness("[Data]\nSpeedSource = warp:9|find:LLScreen.ScreenGameHud::playerInfos[1].shownPlayer.JCCIAMJEODH.playerData.energy|static:5");
            h.Load();
            h.BuildMatch();
            h.Players[1].playerData.energy = 77;
            h.Frames(1);

            Assert.Equal(77f, h.State.Speed);
            Assert.Contains("Unknown Speed source 'warp:9'", h.Log);
        }

        [Fact]
        public void FeedValuesHoldWhileFresh()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\n[Data]\nSpeedSource = feed\nTimerSource = feed\nSongSource = feed\nReleaseSource = feed");
            h.Load();
            NeonHudFeed.SetBallSpeed(321f);
            NeonHudFeed.SetTimer(75f);
            NeonHudFeed.SetSong("Feed Song");
            NeonHudFeed.SetRelease(0.5f, 12, false);
            h.Frames(1);
            Assert.Equal(321f, h.State.Speed);
            Assert.Equal("1:15", h.State.TimerText);
            Assert.Equal("FEED SONG", h.State.Song);
            Assert.Equal("12", h.State.ReleaseReadout);

            // Release data lasts under 41 frames. Speed and timer last between 41 and 71 frames,
            // and the song survives all 71.
            h.Frames(40);
            Assert.False(h.State.HasRelease);
            Assert.True(h.State.HasSpeed);

            h.Frames(30);
            Assert.False(h.State.HasSpeed);
            Assert.False(h.State.HasTimer);
            Assert.Equal("FEED SONG", h.State.Song);
        }

        [Fact]
        public void ReleaseMeterReadsTheBallsHitstun()
        {
            using var h = new Harness();
            h.Load();
            h.BuildMatch();
            long f = World.FDELTA_TIME.rawValue;
            // A duration of 100 frames with the timer at 70.5 frames leaves 29.5 frames, which
            // reads out as 30 with the unit F.
            h.Ball.hitableData.hitstunDuration = new FixedPointInt(100 * f);
            h.Ball.hitableData.hitstunTimer = new FixedPointInt(70 * f + f / 2);
            ScreenGameHud.hitStunReduced = true;
            h.Frames(1);
            Assert.Equal("30", h.State.ReleaseReadout);
            Assert.Equal("F", h.State.ReleaseUnit);
            Assert.Contains("REDUCED", h.Texts);

            // A timer equal to the duration leaves no frames, and that shows as RELEASE!.
            h.Ball.hitableData.hitstunTimer = new FixedPointInt(100 * f);
            h.Frames(1);
            Assert.Contains("RELEASE!", h.Texts);
            Assert.Contains("Release meter linked", h.Log);
        }

        [Fact]
        public void PlayerCardsShowTheGamesPlayers()
        {
            using var h = new Harness("[Theme]\nPreset = Neon");
            h.Load();
            h.BuildMatch();
            h.Players[1].playerData.stocks = 2;
            h.Players[1].playerData.hp = Fix(40);
            h.Frames(1);

            Assert.Contains("RAPTOR", h.Texts);
            Assert.Contains("SWITCH", h.Texts);
            Assert.Contains("x3", h.Texts);
            Assert.Contains("x2", h.Texts);
            // 40 hp reads as 0.4, that is 40 out of 100.
            Assert.Equal(0.4f, h.State.Players[1].Hp, 3);
            Assert.True(Painted("#2FA8FF"));

            // A lethal card's edge blinks: off the flash it is the warning colour at half alpha.
            h.Ball.damage = Fix(40);
            foreach (var layout in new[] { HudLayout.Compact, HudLayout.Full })
            {
                h.Settings.Layout.Value = layout;
                // Steps three frames at a time until floor(Time × 8) is odd, the off half of the
                // blink that flips every eighth of a second.
                do h.Frames(3); while ((int)(h.State.Time * 8f) % 2 == 0);
                Assert.True(h.State.Players[1].Lethal);
                Assert.Contains(Host.Drawn, d => d.Kind == "box" && d.Color.r == 1f && d.Color.g == 0f && System.Math.Abs(d.Color.a - 0.5f) < 1e-3f);
            }
        }

        [Fact]
        public void SpectrumBandsAndLevelComeFromTheListener()
        {
            using var h = new Harness("[General]\nLayout = Full");
            h.Load();
            h.BuildMatch();
            var spectrum = new float[1024];
            spectrum[2] = 0.1f;
            Host.SetAudio(spectrum, Enumerable.Repeat(0.5f, 256).ToArray());
            h.Frames(1);
            // The single non-zero bin feeds band 0, while band 8 stays empty.
            Assert.Equal(0.6f * 52f / 60f, h.State.Spectrum[0], 3);
            Assert.Equal(0f, h.State.Spectrum[8]);
            // A constant output of 0.5 gives 20 × log10(0.5) ≈ -6.02 dB, printed to one decimal.
            Assert.Equal("-6.0 dB", h.State.LevelLabel);

            // Turning the setting off at run time clears the bands and the level on the very next
            // frame.
            h.Settings.Spectrum.Value = false;
            h.Frames(1);
            Assert.Contains("SPECTRUM OFFLINE", h.Texts);
            Assert.Equal(0f, h.State.Spectrum[0]);
            Assert.Equal("-INF dB", h.State.LevelLabel);
        }

        [Fact]
        public void GameHudIsHiddenWhileShowingAndF8TogglesIt()
        {
            using var h = new Harness("[General]\nHideVanillaHud = true");
            h.Load();
            h.BuildMatch();
            h.Frames(1);
            // Hidden game HUD parts are scaled to zero; F8 restores them to scale one and saves
            // the setting as false.
            Assert.Equal(Vector3.zero, h.Hud.rtBoomBox.localScale);
            Assert.Equal(Vector3.zero, h.Hud.playerInfos[1].transform.localScale);

            h.Frames(1, KeyCode.F8);
            Assert.Equal(Vector3.one, h.Hud.rtBoomBox.localScale);
            Assert.Equal(Vector3.one, h.Hud.playerInfos[1].transform.localScale);
            Assert.Contains("HideVanillaHud = false", h.Cfg);
        }

        [Fact]
        public void DemoModeShowsSyntheticDataAndLeavesTheGameHud()
        {
            using var h = new Harness("[General]\nLayout = Full\nHideVanillaHud = true");
            h.Load();
            h.BuildMatch();
            h.Frames(1, KeyCode.F10);

            // Demo mode leaves the game HUD at normal scale, even with HideVanillaHud on.
            Assert.Equal(Vector3.one, h.Hud.rtBoomBox.localScale);
            Assert.Contains("SRC:DEMO", h.Texts);
            Assert.Contains("MODE DEMO", h.Texts);
            Assert.Contains("NETRUNNER", h.Texts);
            Assert.Contains("DUST & ASHES", h.Texts);
        }

        [Fact]
        public void ToggleKeyHidesAndShows()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false");
            h.Load();
            h.Frames(1);
            Assert.Contains("NOW PLAYING", h.Texts);
            // The first F7 press stops all drawing, and the second brings it back.
            h.Frames(1, KeyCode.F7);
            Assert.Empty(Host.Drawn);
            h.Frames(1, KeyCode.F7);
            Assert.Contains("NOW PLAYING", h.Texts);
        }

        [Fact]
        public void DumpListsWhatCanBeLinked()
        {
            using var h = new Harness();
            h.Load();
            h.BuildMatch();
            var music = new GameObject("Music").AddComponent<AudioSource>();
            music.clip = new AudioClip { name = "bgm_Theme", length = 120f };
            music.isPlaying = true;
            new Font("Orbitron");
            // F9 writes NeonHUD_dump.txt in the harness root, listing UI labels, tracked objects,
            // audio, fonts, linkable members and the active hierarchy.
            h.Frames(1, KeyCode.F9);

            string dump = File.ReadAllText(Path.Combine(h.Root, "NeonHUD_dump.txt"));
            Assert.Contains("ui:ScreenGameHud/lbTrack    [TextLabel]  \"Subway Rush\"", dump);
            Assert.Contains("track:Ball    components: Transform, GetHitBallEntity", dump);
            Assert.Contains("[playing] bgm_Theme  len=120.0s loop=False  on Music", dump);
            // Constructing the Font above is enough for it to appear in the dump's font list.
            Assert.Contains("\n  Orbitron\n", dump);
            Assert.Contains("find:LLScreen.ScreenGameHud::shownSpeedTarget    : Int32", dump);
            Assert.Contains("reflect:World::GetTimeLeftSecs()    : Int32 (method)", dump);
            Assert.Contains("=== FULL HIERARCHY (active objects) ===\nBall  {Transform, GetHitBallEntity}", dump);
        }

        [Fact]
        public void ReloadKeyAndLiveChangesApplyAtOnce()
        {
            using var h = new Harness("[General]\nLayout = Full\nOnlyInMatch = false\n[Effects]\nChromaticAberration = false");
            h.Load();
            h.Frames(1);
            Assert.Contains("NEON//LEAGUE", h.Texts);

            // The file is edited behind the plugin's back, so only F6's reload can pick up the new
            // title.
            File.WriteAllText(h.CfgPath, h.Cfg.Replace("Title = NEON//LEAGUE", "Title = RELOADED"));
            h.Frames(1, KeyCode.F6);
            Assert.Contains("RELOADED", h.Texts);

            // Setting a value in code saves the file and applies on the next frame; the compact
            // layout draws no title.
            h.Settings.Layout.Value = HudLayout.Compact;
            h.Frames(1);
            Assert.DoesNotContain("RELOADED", h.Texts);
            Assert.Contains("Layout = Compact", h.Cfg);
        }

        [Fact]
        public void CustomThemeColoursTitleOpacityAndEffects()
        {
            using var h = new Harness("[General]\nLayout = Full\nOnlyInMatch = false\nOpacity = 0.5\n[Theme]\nPreset = Custom\nText = #FF0000\nTitle = HELLO\n" +
                "[Effects]\nChromaticAberration = false\nGlitch = false\nJapaneseAccents = false\nDataLog = false");
            h.Load();
            h.Frames(1);

            var title = h.Label("HELLO");
            // The custom text colour #FF0000 at Opacity 0.5 gives RGBA (1, 0, 0, 0.5).
            Assert.Equal(new[] { 1f, 0f, 0f, 0.5f }, new[] { title.Color.r, title.Color.g, title.Color.b, title.Color.a });
            // With JapaneseAccents and DataLog off, no Japanese text and no hex log lines are
            // drawn.
            Assert.DoesNotContain("再生中", h.Texts);
            Assert.DoesNotContain(h.Texts, t => t.StartsWith("0x"));
        }

        [Fact]
        public void FontIsFoundOnceTheGameLoadsIt()
        {
            using var h = new Harness("[General]\nOnlyInMatch = false\nFontName = Orbitron");
            h.Load();
            h.Frames(1);
            Assert.Contains("Font 'Orbitron' not found", h.Log);
            Assert.Null(h.Label("NOW PLAYING").Font);

            new Font("Orbitron");
            // The first lookup fails and is logged. After the font exists and the scene changes,
            // 31 frames are enough for a later lookup to find it.
            SceneManager.LoadScene("Menu");
            h.Frames(31);
            Assert.Equal("Orbitron", h.Label("NOW PLAYING").Font);
        }

        [Fact]
        public void TelemetryInTheFullLayout()
        {
            using var h = new Harness("[General]\nLayout = Full");
            h.Load();
            h.BuildMatch();
            SceneManager.LoadScene("Very_Long_Stadium_Name_01");
            h.Frames(40);

            Assert.Contains("FPS 60", h.Texts);
            // The scene name is upper-cased with underscores turned into spaces, and cut so that
            // "SCN " plus 18 characters remain.
            Assert.Contains("SCN VERY LONG STADIUM ", h.Texts);
            Assert.Contains(h.Texts, t => Regex.IsMatch(t, @"^LOCAL \d\d:\d\d$"));
            Assert.Contains("MODE MATCH", h.Texts);
        }

        [Fact]
        public void UnloadRestoresTheGameHudAndDestroysTextures()
        {
            using var h = new Harness("[General]\nHideVanillaHud = true");
            h.Load();
            h.BuildMatch();
            h.Frames(1);
            Assert.NotEmpty(Resources.FindObjectsOfTypeAll(typeof(Texture2D)));

            // The assertions straight after Destroy expect the HUD scale to be restored and every
            // texture to be gone by the time it returns.
            Object.Destroy(h.Plugin.gameObject);
            Assert.Equal(Vector3.one, h.Hud.rtBoomBox.localScale);
            Assert.Empty(Resources.FindObjectsOfTypeAll(typeof(Texture2D)));
        }
    }
}
