/*
 * Checks the rules the HUD builds on, each test on one component: value parsing, song-name
 * cleanup, source chains and their bounds, member paths, list splitting, HudState and PlayerCard
 * text, seven-segment widths, colours, themes, settings migration and spectrum bands. Tests that
 * need logging, objects or the host use Harness for a fresh state and read its log. Probe gives
 * ReflectionPath known static members to resolve.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using NeonHud.Core;
using UnityEngine;
using Xunit;

namespace NeonHud.Tests
{
    /// <summary>A static root for member paths: fields, a list, overloads and typed arguments.</summary>
    public sealed class Probe
    {
        public static int[] Numbers = { 10, 20 };
        public static List<string> Names = new List<string> { "a", "b" };
        public static Probe Current = new Probe();
        /// <summary>
        /// The only instance member, used to show that reflect: paths refuse it.
        /// </summary>
        public int Instance = 5;

        /// <summary>
        /// The two Pick overloads differ only in parameter type, so the path's literal decides
        /// which one runs. Half and Side need a numeric literal converted to a float or an enum.
        /// </summary>
        public static string Pick(int n) { return "int " + n; }
        public static string Pick(string s) { return "string " + s; }
        public static float Half(float x) { return x / 2f; }
        public static Team Side(Team t) { return t; }
    }

    /// <summary>The rules the features rest on, one group a test.</summary>
    public class RuleTests
    {
        [Fact]
        public void ValueConv_ReadsNumbersInTextTimesAndVectors()
        {
            float f;
            // Grouping commas are dropped and the unit ignored. "x-12.5.3" keeps its sign and
            // stops at the second dot, while a sign separated by a space is not taken.
            Assert.True(ValueConv.ToFloat("Speed: 1,234.5 km/h", out f)); Assert.Equal(1234.5f, f);
            Assert.True(ValueConv.ToFloat("x-12.5.3", out f)); Assert.Equal(-12.5f, f);
            Assert.True(ValueConv.ToFloat("- 12", out f)); Assert.Equal(12f, f);
            Assert.False(ValueConv.ToFloat("none", out f));
            Assert.False(ValueConv.ToFloat(null, out f));
            // Vectors give their length (3-4-5, 6-8-10), true counts as 1, and a decimal converts.
            Assert.True(ValueConv.ToFloat(new Vector3(3f, 4f, 0f), out f)); Assert.Equal(5f, f);
            Assert.True(ValueConv.ToFloat(new Vector2(6f, 8f), out f)); Assert.Equal(10f, f);
            Assert.True(ValueConv.ToFloat(true, out f)); Assert.Equal(1f, f);
            Assert.True(ValueConv.ToFloat(2.5m, out f)); Assert.Equal(2.5f, f);
            // Colon parts are hours, minutes and seconds: 1:02:03 is 3600 + 120 + 3 = 3723.
            // Surrounding spaces are trimmed, and a non-numeric part fails.
            Assert.True(ValueConv.ToSeconds("1:02:03", out f)); Assert.Equal(3723f, f);
            Assert.True(ValueConv.ToSeconds(" 2:05 ", out f)); Assert.Equal(125f, f);
            Assert.False(ValueConv.ToSeconds("1:xx", out f));
            Assert.True(ValueConv.ToSeconds(90, out f)); Assert.Equal(90f, f);
        }

        [Fact]
        public void SongNames_AreCleanedForDisplay()
        {
            // The bgm_ and _loop affixes go and camel case is split, yet a bare "bgm" is kept; a
            // music_ prefix and doubled dashes go too.
            Assert.Equal("BOSS FIGHT", Pretty.Name("bgm_BossFight_loop"));
            Assert.Equal("BGM", Pretty.Name("bgm"));
            Assert.Equal("CITY NIGHTS", Pretty.Name("music_city--nights"));
            Assert.Null(Pretty.Name(null));
            // Keeps the last path part, strips tags, turns a line break into " // ", squeezes
            // spaces, and drops everything after an unclosed tag. It gives null when nothing is
            // left.
            Assert.Equal("THEME", SongText.Convert("Music/bgm_theme"));
            Assert.Equal("SONG // ARTIST", SongText.Convert("<b>Song</b>\r\nArtist"));
            Assert.Equal("A B", SongText.Convert("a   b"));
            Assert.Equal("OPEN", SongText.Convert("Open<unclosed rest"));
            Assert.Null(SongText.Convert("<i></i>  "));
        }

        [Fact]
        public void SourceFactory_FallsBackInOrderAndDropsUnknownAndBadEntries()
        {
            using var h = new Harness();
            var log = new ManualLogSource("T");
            // Unknown and bad entries add nothing but are logged. static:Hello is the first entry
            // that answers, and answering changes the label from "MATCH" to "CFG".
            var song = SourceFactory.Create(" none | bogus | reflect:NoSuchType::x | reflect:World | static:Hello | scene", ValueKind.Song, log);
            Assert.Equal("MATCH", song.Label);
            object v;
            Assert.True(song.TryGet(out v));
            Assert.Equal("Hello", v);
            Assert.Equal("CFG", song.Label);
            Assert.Contains("Unknown Song source 'bogus'", h.Log);
            Assert.Contains("Bad Song source 'reflect:World': missing member after '::'", h.Log);
            Assert.Contains("[NoSuchType::x] type 'NoSuchType' not found", h.Log);

            // A chain with nothing left becomes NullSource labelled NO LINK, and a negative static
            // speed never answers.
            var empty = SourceFactory.Create(" none|", ValueKind.Speed, log);
            Assert.IsType<NullSource>(empty);
            Assert.Equal("NO LINK", empty.Label);
            var negative = SourceFactory.Create("static:-5", ValueKind.Speed, log);
            Assert.False(negative.TryGet(out v));
            Assert.Equal("NO LINK", negative.Label);
            // The prefix matches regardless of case, and the value keeps its own colon. The Null
            // assertion passes only if TryGet succeeds.
            Assert.Null(SourceFactory.Create("STATIC: a:b", ValueKind.Song, log).TryGet(out v) ? null : "dropped");
            Assert.Equal("a:b", v);
        }

        [Fact]
        public void ChainSource_UsableKeepsValuesInBounds()
        {
            // Speed text counts through its number, but negative, NaN or infinite speeds are
            // refused. A timer of 360000 s is too large. A song accepts any non-blank value, even
            // a number.
            Assert.True(ChainSource.Usable(ValueKind.Speed, "12 km/h"));
            Assert.False(ChainSource.Usable(ValueKind.Speed, -1f));
            Assert.False(ChainSource.Usable(ValueKind.Speed, float.NaN));
            Assert.False(ChainSource.Usable(ValueKind.Speed, float.PositiveInfinity));
            Assert.True(ChainSource.Usable(ValueKind.Timer, "1:30"));
            Assert.False(ChainSource.Usable(ValueKind.Timer, 360000f));
            Assert.False(ChainSource.Usable(ValueKind.Timer, -1));
            Assert.True(ChainSource.Usable(ValueKind.Song, 5));
            Assert.False(ChainSource.Usable(ValueKind.Song, "  "));
            Assert.False(ChainSource.Usable(ValueKind.Song, null));
        }

        [Fact]
        public void UiAndTrackSources_ReadALabelAndAnObjectsMovement()
        {
            using var h = new Harness();
            var log = new ManualLogSource("T");
            var canvas = new GameObject("Canvas");
            var label = new GameObject("Speed");
            label.transform.parent = canvas.transform;
            label.AddComponent<TextLabel>().text = "88 km/h";
            var ball = new GameObject("Ball");
            var ui = SourceFactory.Create("ui:Canvas/Speed", ValueKind.Speed, log);
            var track = SourceFactory.Create("track:Ball", ValueKind.Speed, log);
            object v;
            Assert.True(ui.TryGet(out v));
            Assert.Equal("88 km/h", v);

            // Each read compares positions across a frame: 0.2 units in 1/60 s is 12 per second.
            // The next 0.4-unit move is 24 raw, but the reading moves only 35% of the way from 12,
            // giving 16.2. Fifty still frames bring it to exactly 0.
            h.Frames(1);
            Assert.True(track.TryGet(out v));
            Assert.Equal(0f, v);
            ball.transform.position = new Vector3(0.2f, 0f, 0f);
            h.Frames(1);
            track.TryGet(out v);
            Assert.Equal(12f, (float)v, 2);
            ball.transform.position = new Vector3(0.6f, 0f, 0f);
            h.Frames(1);
            track.TryGet(out v);
            Assert.Equal(12f + (24f - 12f) * 0.35f, (float)v, 2);
            Assert.Equal("TRACK", track.Label);
            for (int i = 0; i < 50; i++) { h.Frames(1); track.TryGet(out v); }
            Assert.Equal(0f, v);
        }

        [Fact]
        public void ReflectionPath_ParsesAndEvaluatesMemberPaths()
        {
            using var h = new Harness();
            var log = new ManualLogSource("T");
            // Parse throws FormatException for an empty type, for a missing "::" outside find
            // mode, and for an unclosed parenthesis or bracket.
            Assert.Throws<FormatException>(() => ReflectionPath.Parse("::x", false, log));
            Assert.Throws<FormatException>(() => ReflectionPath.Parse("Probe", false, log));
            Assert.Throws<FormatException>(() => ReflectionPath.Parse("Probe::Pick(1", false, log));
            Assert.Throws<FormatException>(() => ReflectionPath.Parse("Probe::Numbers[0", false, log));

            // Types resolve by full or short name, and an index past the end makes evaluation
            // fail.
            Assert.Equal(20, Eval("NeonHud.Tests.Probe::Numbers[1]"));
            Assert.Equal("b", Eval("Probe::Names[1]"));
            Assert.Null(Eval("Probe::Numbers[5]"));
            Assert.Equal(5, Eval("Probe::Current.Instance"));
            // The literal's type picks the overload; 3 converts to a float for Half, and 1 becomes
            // Team.BLUE.
            Assert.Equal("int 3", Eval("Probe::Pick(3)"));
            Assert.Equal("string x", Eval("Probe::Pick(\"x\")"));
            Assert.Equal(1.5f, Eval("Probe::Half(3)"));
            Assert.Equal(Team.BLUE, Eval("Probe::Side(1)"));
            // A static path to an instance member and an unknown member both fail, each with its
            // own log line.
            Assert.Null(Eval("Probe::Instance"));
            Assert.Contains("'Instance' is an instance member; use find: instead of reflect:", h.Log);
            Assert.Null(Eval("Probe::Missing"));
            Assert.Contains("no member 'Missing' on NeonHud.Tests.Probe", h.Log);

            var hud = new GameObject("Hud").AddComponent<LLScreen.ScreenGameHud>();
            object found;
            // In find mode a bare type name finds the live component of that type.
            Assert.True(ReflectionPath.Parse("LLScreen.ScreenGameHud", true, log).TryEvaluate(out found));
            Assert.Same(hud, found);
        }

        private static object Eval(string path)
        {
            object v;
            // A failed evaluation becomes null, while a FormatException from Parse still escapes.
            return ReflectionPath.Parse(path, false, new ManualLogSource("T")).TryEvaluate(out v) ? v : null;
        }

        [Fact]
        public void VanillaHiderSplit_SplitsOutsideParentheses()
        {
            // Splits on ';' and ',' but not inside parentheses, keeping the spaces around parts
            // and a trailing empty part; null gives an empty array.
            Assert.Equal(new[] { "a", "find:B(1,2)", " c", "" }, VanillaHider.Split("a;find:B(1,2), c;"));
            Assert.Empty(VanillaHider.Split(null));
        }

        [Fact]
        public void HudState_SpeedDeltaNeedsTwoAndEightPercent()
        {
            var s = new HudState();
            // A delta needs a previous reading and a large enough change from it: 107 after 100
            // (7%) stays STABLE, 116 after 107 (+9, 8.4%) counts, and 108 after 116 does not, so
            // SpeedChangedAt stays 3.
            s.SetSpeed(100f, 1f);
            Assert.Equal("STABLE", s.DeltaLabel);
            s.SetSpeed(107f, 2f);
            Assert.Equal("STABLE", s.DeltaLabel);
            s.SetSpeed(116f, 3f);
            Assert.Equal("Δ +9", s.DeltaLabel);
            Assert.Equal(3f, s.SpeedChangedAt);
            s.SetSpeed(108f, 4f);
            Assert.Equal(3f, s.SpeedChangedAt);
            // A negative speed shows as 0, and the delta is taken from 0: 0 − 108 = −108.
            // ClearSpeed keeps the peak; ResetMatch zeroes it.
            s.SetSpeed(-5f, 5f);
            Assert.Equal("Δ -108", s.DeltaLabel);
            Assert.Equal("0", s.SpeedText);
            s.ClearSpeed();
            Assert.Equal("PEAK 116", s.PeakLabel);
            s.ResetMatch();
            Assert.Equal("PEAK 0", s.PeakLabel);
        }

        [Fact]
        public void HudState_TimerRoundsUpWhenCountingDown()
        {
            var s = new HudState();
            // Counting down rounds up, so 0.2 s left shows 0:01, while counting up shows 0:00.
            // 7000 s is capped at 99:59.
            s.SetTimer(0.2f, true, "A");
            Assert.Equal("0:01", s.TimerText);
            s.SetTimer(0.2f, false, "A");
            Assert.Equal("0:00", s.TimerText);
            s.SetTimer(125f, true, "A");
            Assert.Equal("2:05", s.TimerText);
            s.SetTimer(7000f, true, "A");
            Assert.Equal("99:59", s.TimerText);
            Assert.Equal("MODE A", s.ModeLabel);
            s.ClearTimer();
            Assert.Equal("--:--", s.TimerText);
            Assert.Equal("MODE NO LINK", s.ModeLabel);
        }

        [Fact]
        public void HudState_ReleaseReadoutInFramesOrPercent()
        {
            var s = new HudState();
            // A frame count reads in "F". With -1 frames the readout turns to whole percent, 0.456
            // cut to "45". 1500 frames caps at "999", and progress 1.2 caps at 1.
            s.SetRelease(true, 0.5f, 12, true, 1f);
            Assert.Equal(("12", "F", true), (s.ReleaseReadout, s.ReleaseUnit, s.ReleaseReduced));
            s.SetRelease(true, 0.456f, -1, false, 1.5f);
            Assert.Equal(("45", "%"), (s.ReleaseReadout, s.ReleaseUnit));
            s.SetRelease(true, 1.2f, 1500, false, 1.6f);
            Assert.Equal(("999", 1f), (s.ReleaseReadout, s.ReleaseProgress));
            // An inactive release blanks the readout, clears reduced and the frame count, and
            // records the call's time as ReleaseEndedAt.
            s.SetRelease(false, 0.9f, 5, true, 2f);
            Assert.Equal(("--", "", false, 2f, -1), (s.ReleaseReadout, s.ReleaseUnit, s.ReleaseReduced, s.ReleaseEndedAt, s.ReleaseFramesLeft));
            s.ClearRelease();
            Assert.False(s.HasRelease);
        }

        [Fact]
        public void HudState_LevelLabelInTenthsDownToInfinity()
        {
            var s = new HudState();
            // Levels show in tenths, but anything below -79.5 dB is -INF, so -79.51 is cut off
            // even though it would round to -79.5.
            s.SetLevel(-14.04f);
            Assert.Equal("-14.0 dB", s.LevelLabel);
            s.SetLevel(-79.6f);
            Assert.Equal("-INF dB", s.LevelLabel);
            s.SetLevel(-79.49f);
            Assert.Equal("-79.5 dB", s.LevelLabel);
            s.SetLevel(-79.51f);
            Assert.Equal("-INF dB", s.LevelLabel);
        }

        [Fact]
        public void PlayerCard_GhostTrailHpPointsAndScore()
        {
            var p = new PlayerCard();
            // Full health at first leaves GhostAt at -100, with no trail. The drop to 0.5 at t=1
            // starts a trail from the old 1.0. A drop 0.3 s later keeps that start, and one 2 s
            // later restarts from the last hp, 0.3.
            p.SetHp(1f, 100, false, 0f, false, 0f);
            Assert.Equal(-100f, p.GhostAt);
            p.SetHp(0.5f, 100, false, 0f, false, 1f);
            Assert.Equal((1f, 1f), (p.GhostFrom, p.GhostAt));
            p.SetHp(0.3f, 100, false, 0f, false, 1.3f);
            Assert.Equal(1f, p.GhostFrom);
            p.SetHp(0.2f, 100, false, 0f, false, 3f);
            Assert.Equal(0.3f, p.GhostFrom);
            p.SetHp(0.199f, 100, false, 0f, false, 4f);
            Assert.Equal(3f, p.GhostAt);

            // 0.005 of 200 shows "2", 0.985 of 100 shows "100", and 0.5 of 100 gives 51 points. A
            // negative threat is stored as 0, HpOff shows "--", and zero hp shows "0".
            p.SetHp(0.005f, 200, false, -1f, false, 5f);
            Assert.Equal(("2", "/200", 0f), (p.HpText, p.HpMaxText, p.Threat));
            p.SetHp(0.985f, 100, false, 0f, false, 5f);
            Assert.Equal("100", p.HpText);
            p.SetHp(0.5f, 100, true, 0f, false, 5f);
            Assert.Equal(("--", 51), (p.HpText, p.HpPoints));
            p.SetHp(0f, 100, false, 0f, false, 5f);
            Assert.Equal("0", p.HpText);

            // Stocks show as "x3" unless points mode is on; negative points leave the score empty.
            p.SetScore(false, 3, 10);
            Assert.Equal("x3", p.ScoreText);
            p.SetScore(true, 3, 10);
            Assert.Equal("10 PTS", p.ScoreText);
            p.SetScore(true, 3, -1);
            Assert.Equal("", p.ScoreText);
        }

        [Fact]
        public void SevenSeg_MeasuresDigitsColonsAndSpacing()
        {
            // Widths add per character, with spacing between characters: three 15-wide digits and
            // two gaps of 4 make 53. A colon takes 5.76 in place of 15, and an empty string
            // measures 0.
            Assert.Equal(53f, SevenSeg.Measure("123", 15f, 3.6f, 4f), 3);
            Assert.Equal(15f + 5.76f + 15f + 8f, SevenSeg.Measure("1:2", 15f, 3.6f, 4f), 3);
            Assert.Equal(0f, SevenSeg.Measure("", 15f, 3.6f, 4f));
        }

        [Fact]
        public void ColFromHex_ReadsSixOrEightDigitsElseFallsBack()
        {
            // Eight digits carry alpha (0x80 = 128/255), and six digits mean opaque after trimming
            // spaces. Three digits, non-hex text or null give the fallback.
            var red = Col.FromHex("#FF000080", Col.White);
            Assert.Equal((1f, 0f, 0f, 128f / 255f), (red.R, red.G, red.B, red.A));
            Assert.Equal(1f, Col.FromHex(" 00FF00 ", Col.White).A);
            Assert.Equal(Col.Black, Col.FromHex("#FFF", Col.Black));
            Assert.Equal(Col.Black, Col.FromHex("#GG0000", Col.Black));
            Assert.Equal(Col.Black, Col.FromHex(null, Col.Black));
        }

        [Fact]
        public void ThemePresetsAndSettingsFoldIntoTheTheme()
        {
            var t = new HudTheme();
            Palettes.Apply(t, ThemePreset.Mono);
            Assert.Equal(Col.FromHex("#E4E4EA", Col.White), t.Primary);
            // Custom leaves the colours as the last preset set them, so Mono's primary survives.
            Palettes.Apply(t, ThemePreset.Custom);
            Assert.Equal(Col.FromHex("#E4E4EA", Col.White), t.Primary);
            Palettes.Apply(t, ThemePreset.Neon);
            Assert.Equal(Col.FromHex("#39FF5A", Col.White), t.TeamColours[3]);

            // With the Custom preset, Primary comes from the file and TeamBlue fills
            // TeamColours[1]. An unreadable Warn keeps the theme's existing black, an empty Title
            // stays empty, Layout Full clears Compact, and the heating tier becomes Tier1.
            using var h = new Harness("[General]\nLayout = Full\n[PlayerCards]\nTeamBlue = #ABCDEF\n[Theme]\nPreset = Custom\nPrimary = #123456\nWarn = oops\nTitle = \n[Data]\nSpeedTierHeating = 300");
            var cfg = new HudConfig(new ConfigFile(h.CfgPath));
            var custom = new HudTheme();
            custom.Warn = Col.Black;
            cfg.ApplyTo(custom);
            Assert.Equal(Col.FromHex("#123456", Col.White), custom.Primary);
            Assert.Equal(Col.FromHex("#ABCDEF", Col.White), custom.TeamColours[1]);
            Assert.Equal(Col.Black, custom.Warn);
            Assert.Equal(("", false, 300f), (custom.Title, custom.Compact, custom.Tier1));
        }

        [Fact]
        public void HudConfigMigrate_RunsTheBlocksBelowTheFilesVersion()
        {
            // At version 2, the old VanillaHudElements list becomes LlbVanillaHud and the boom-box
            // hide entry is cleared, while other settings are kept.
            using (var h = new Harness("[General]\nVanillaHudElements = find:LLScreen.ScreenGameHud::imtextSpeed; find:LLScreen.ScreenGameHud::imtextTime; find:LLScreen.ScreenGameHud::lbTrack\n" +
                "HideVanillaObjects =  find:LLScreen.ScreenGameHud::rtBoomBox \n[Data]\nSpeedSource = feed\nTimerCountsDown = false\n[Internal]\nConfigVersion = 2"))
            {
                var cfg = new HudConfig(new ConfigFile(h.CfgPath));
                Assert.Equal(HudConfig.LlbVanillaHud, cfg.VanillaHudElements.Value);
                Assert.Equal("", cfg.HideVanillaObjects.Value);
                Assert.Equal("feed", cfg.SpeedSource.Value);
                Assert.False(cfg.TimerCountsDown.Value);
            }
            // Version 1 also replaces the timer and song chains. Version 3, the one the harness
            // appends, is left alone.
            using (var h = new Harness("[Data]\nTimerSource = feed|elapsed\nSongSource = feed|audio|scene\n[Internal]\nConfigVersion = 1"))
            {
                var cfg = new HudConfig(new ConfigFile(h.CfgPath));
                Assert.Equal(HudConfig.LlbTimer, cfg.TimerSource.Value);
                Assert.Equal(HudConfig.LlbSong, cfg.SongSource.Value);
            }
            using (var h = new Harness("[Data]\nSpeedSource = feed\n[Internal]\nConfigVersion = 3"))
            {
                var cfg = new HudConfig(new ConfigFile(h.CfgPath));
                Assert.Equal("feed", cfg.SpeedSource.Value);
            }
        }

        [Fact]
        public void SpectrumAnalyzer_LogBandsGainAndPeakHold()
        {
            using var h = new Harness();
            // Bins 2 and 700 carry full power: band 0 reaches 0.6, band 15 half of that, and band
            // 14 nothing. With no sample data the level is -INF dB.
            var spectrum = new float[1024];
            spectrum[2] = 1f;
            spectrum[699] = 0.001f;
            spectrum[700] = 1f;
            Host.SetAudio(spectrum, null);
            var a = new SpectrumAnalyzer();
            var s = new HudState();
            a.Update(s, 0.1f, 0f);
            Assert.Equal(0.6f, s.Spectrum[0], 3);
            Assert.Equal(0.6f * (12f + 18f) / 60f, s.Spectrum[15], 3);
            Assert.Equal(0f, s.Spectrum[14]);
            Assert.Equal("-INF dB", s.LevelLabel);

            var louder = new SpectrumAnalyzer();
            var g = new HudState();
            // A gain of 12 adds 12 inside the band-15 figure: 0.6 × 42/60 instead of 0.6 × 30/60.
            louder.Update(g, 0.1f, 12f);
            Assert.Equal(0.6f * (12f + 18f + 12f) / 60f, g.Spectrum[15], 3);

            // In silence, band 0 falls from 0.6 to 0.42 in one 0.1 s step and reaches 0 by the
            // sixth. Its peak holds at 0.6 for five steps (0.5 s), then drops 0.055.
            Host.SetAudio(null, null);
            a.Update(s, 0.1f, 0f);
            Assert.Equal(0.42f, s.Spectrum[0], 3);
            Assert.Equal(0.6f, s.Peaks[0], 3);
            for (int i = 0; i < 4; i++) a.Update(s, 0.1f, 0f);
            Assert.Equal(0.6f, s.Peaks[0], 3);
            a.Update(s, 0.1f, 0f);
            Assert.Equal(0.6f - 0.055f, s.Peaks[0], 3);
            Assert.Equal(0f, s.Spectrum[0]);
        }
    }
}
