/*
 * Checks the readers that take hitstun release, player cards and match presence from the game's
 * static state. Each test builds a match through Harness, then changes one static value at a time
 * and reads again, so later assertions rest on the changes made before them in the same test. The
 * readers report success even when the objects they need are gone, and signal that through
 * inactive or absent fields instead.
 */
using BepInEx.Logging;
using GameplayEntities;
using LLScreen;
using NeonHud.Core;
using UnityEngine;
using Xunit;
using static NeonHud.Tests.Harness;

namespace NeonHud.Tests
{
    /// <summary>The readers of the game's own state, on the game's stand-in.</summary>
    public class GameTests
    {
        /// <summary>
        /// Every release read here passes a time of 10 s; only the hitstun fields and statics
        /// change between reads.
        /// </summary>
        private static bool Read(LlbRelease r, out bool active, out float progress, out int frames, out bool reduced)
        {
            return r.TryRead(10f, out active, out progress, out frames, out reduced);
        }

        [Fact]
        public void LlbRelease_RoundsFramesUpAndReadsReduced()
        {
            using var h = new Harness();
            h.BuildMatch();
            var r = new LlbRelease(new ManualLogSource("T"));
            bool active, reduced;
            float progress;
            int frames;
            // f is one frame's raw fixed-point length. A timer of 8f − 1 leaves 2f + 1 of the 10f
            // duration, so 2 frames and a bit round up to 3, and 8 of 10 gives progress 0.8.
            long f = World.FDELTA_TIME.rawValue;
            var data = h.Ball.hitableData;
            data.hitstunDuration = new FixedPointInt(10 * f);
            data.hitstunTimer = new FixedPointInt(8 * f - 1);
            Assert.True(Read(r, out active, out progress, out frames, out reduced));
            Assert.Equal((true, 3, false), (active, frames, reduced));
            Assert.Equal(0.8f, progress, 3);

            ScreenGameHud.hitStunReduced = true;
            // FDELTA_TIME is zeroed after f was captured, so the fields still use the old frame
            // size. The read must still give a finite count of 2, and now report reduced.
            World.FDELTA_TIME = default;
            data.hitstunTimer = new FixedPointInt(10 * f - 2 * 71582788);
            Assert.True(Read(r, out active, out progress, out frames, out reduced));
            Assert.Equal((2, true), (frames, reduced));

            // A timer equal to its duration leaves no time: the read succeeds but reports inactive
            // with -1 frames. A null entity also reads as inactive.
            data.hitstunTimer = data.hitstunDuration;
            Assert.True(Read(r, out active, out progress, out frames, out reduced));
            Assert.Equal((false, -1), (active, frames));
            ScreenGameHud.hitStunEntity = null;
            Assert.True(Read(r, out active, out progress, out frames, out reduced));
            Assert.False(active);
        }

        [Fact]
        public void LlbPlayers_HpFactorThreatAndLethal()
        {
            using var h = new Harness();
            h.BuildMatch();
            // With HP_200 the maximum is 200: 100 hp gives Hp 0.5, and ball damage 20 gives threat
            // 20/200 = 0.1. Player 1's 20 hp against 20 damage is lethal. The text reads "101",
            // not the raw 100.
            JOMBNFKIHIC.GIGAKBJGFDI.BKKMIBGLAEC = HpFactor.HP_200;
            h.Players[0].playerData.hp = Fix(100);
            h.Players[1].playerData.hp = Fix(20);
            h.Ball.damage = Fix(20);
            var cards = new HudState().Players;
            Assert.True(new LlbPlayers(new ManualLogSource("T")).Read(cards, 1f));
            Assert.Equal((0.5f, 200, "101", 0.1f, false), (cards[0].Hp, cards[0].HpMax, cards[0].HpText, cards[0].Threat, cards[0].Lethal));
            Assert.True(cards[1].Lethal);
            Assert.Equal(("RAPTOR", "NAME0", 1), (cards[0].Character, cards[0].Name, cards[1].Team));
            Assert.False(cards[2].Present);

            // Outside the GAME state the threat and lethal values are dropped; HpFactor.OFF drops
            // them too and sets HpOff.
            World.state = World.State.NONE;
            Assert.True(new LlbPlayers(new ManualLogSource("T")).Read(cards, 2f));
            Assert.Equal((0f, false), (cards[1].Threat, cards[1].Lethal));
            World.state = World.State.GAME;
            JOMBNFKIHIC.GIGAKBJGFDI.BKKMIBGLAEC = HpFactor.OFF;
            Assert.True(new LlbPlayers(new ManualLogSource("T")).Read(cards, 3f));
            Assert.Equal((true, 0f, false), (cards[1].HpOff, cards[1].Threat, cards[1].Lethal));
        }

        [Fact]
        public void LlbPlayers_ScoreEnergyAndMissingSingletons()
        {
            using var h = new Harness();
            h.BuildMatch();
            h.Players[0].playerData.points = 7;
            h.Players[0].playerData.energy = 150;
            // pointsMode switches the score text to points, energy 150 comes out as 0.75, and
            // onlyShowPlayerInfo0 leaves card 1 absent.
            JOMBNFKIHIC.GIGAKBJGFDI.pointsMode = true;
            h.Hud.onlyShowPlayerInfo0 = true;
            var cards = new HudState().Players;
            var reader = new LlbPlayers(new ManualLogSource("T"));
            Assert.True(reader.Read(cards, 1f));
            Assert.Equal(("7 PTS", 0.75f, false), (cards[0].ScoreText, cards[0].Energy01, cards[0].EnergyFull));
            Assert.False(cards[1].Present);

            // With both singletons null, the score falls back to stocks ("x2"), HpMax to 100 and
            // energy to 0, and the read still succeeds. Without a HUD instance the card is marked
            // absent.
            JOMBNFKIHIC.GIGAKBJGFDI = null;
            NCMFHODLNAJ.GIGAKBJGFDI = null;
            h.Players[0].playerData.stocks = 2;
            Assert.True(reader.Read(cards, 2f));
            Assert.Equal(("x2", 100, 0f), (cards[0].ScoreText, cards[0].HpMax, cards[0].Energy01));

            ScreenGameHud.instance = null;
            Assert.True(reader.Read(cards, 3f));
            Assert.False(cards[0].Present);
        }

        [Fact]
        public void MatchDetector_FindsTheMatchScreenAndWarnsOnceForAMissingType()
        {
            using var h = new Harness();
            var m = new MatchDetector(new ManualLogSource("T"));
            // With no type configured, every poll counts as in a match. An unknown type name
            // behaves the same way and is warned about only once over several polls.
            Assert.True(m.Poll(0f));
            m.Configure("No.Such.Screen");
            Assert.True(m.Poll(0f));
            Assert.True(m.Poll(3f));
            Assert.Single(System.Text.RegularExpressions.Regex.Matches(h.Log, "Match type 'No.Such.Screen' not found"));

            m.Configure("LLScreen.ScreenGameHud");
            Assert.False(m.Poll(10f));
            var hud = new GameObject("Hud").AddComponent<ScreenGameHud>();
            // The HUD made at 10 s is missed by the poll at 10.2 but seen by 10.5, while its
            // destruction shows at the very next poll.
            Assert.False(m.Poll(10.2f));
            Assert.True(m.Poll(10.5f));
            Object.Destroy(hud.gameObject);
            Assert.False(m.Poll(10.6f));
            Assert.False(m.Poll(11f));
        }
    }
}
