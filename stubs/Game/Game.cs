// Stand-in for the game's own types (its Assembly-CSharp), not the game: exactly the types and
// members that NeonHUD reads, under the names the plugin gives them, as plain fields and trivial
// methods that the host sets and the plugin reads. The obfuscated names are the game's.
using System.Collections.Generic;
using GameplayEntities;
using UnityEngine;

/// <summary>The game's fixed-point number: one int64, 1.0 = 2^32.</summary>
public struct FixedPointInt
{
    public long rawValue;

    public FixedPointInt(long rawValue) { this.rawValue = rawValue; }
}

/// <summary>Teams in the game's order.</summary>
public enum Team { RED, BLUE, YELLOW, GREEN }

public enum Character { KID, ROBOT, CANDY, BOOM, CROC, PONG, BOSS, COP, ELECTRO, SKATE, GRAF, BAG }

public enum HpFactor { HP_50, HP_75, HP_100, HP_125, HP_150, HP_175, HP_200, OFF }

public static class World
{
    public enum State { NONE, GAME }

    public static FixedPointInt FDELTA_TIME;
    public static State state;
    public static int timeLeftSecs;

    public static int GetTimeLeftSecs() { return timeLeftSecs; }
}

/// <summary>The game's settings singleton: HP factor, max energy, points mode.</summary>
public sealed class JOMBNFKIHIC
{
    public static JOMBNFKIHIC GIGAKBJGFDI;

    public HpFactor BKKMIBGLAEC = HpFactor.HP_100;
    public int IKGAIFLLLAG = 200;
    public bool pointsMode;

    public bool JFNLOKKDCEB() { return pointsMode; }
}

/// <summary>The game mode singleton and its score lookup.</summary>
public sealed class NCMFHODLNAJ
{
    public static NCMFHODLNAJ GIGAKBJGFDI;

    public void BPDKCCGOHPO(PlayerEntity player, out int stocks, out int points)
    {
        stocks = player.playerData.stocks;
        points = player.playerData.points;
    }
}

public sealed class PlayerData
{
    public FixedPointInt hp;
    public int energy;
    public int stocks;
    public int points;
    public Team team;
}

public sealed class HitableData
{
    public FixedPointInt hitstunTimer;
    public FixedPointInt hitstunDuration;
}

public class HitableEntity : MonoBehaviour
{
    public HitableData hitableData = new HitableData();
}

/// <summary>A player as the HUD's player info shows it; the entity is in an obfuscated field.</summary>
public sealed class Player
{
    public PlayerEntity JCCIAMJEODH;
}

/// <summary>A text label, as the game's lbTrack and lbName are.</summary>
public sealed class TextLabel : MonoBehaviour
{
    public string text { get; set; }
}

namespace GameplayEntities
{
    public sealed class PlayerEntity : HitableEntity
    {
        public PlayerData playerData = new PlayerData();
        public Character character;
    }

    public sealed class GetHitBallEntity : HitableEntity
    {
        public FixedPointInt damage;

        public FixedPointInt GetDamage(Team team) { return damage; }
    }
}

namespace LLHandlers
{
    public sealed class BallHandler
    {
        public static BallHandler instance;

        public readonly List<GetHitBallEntity> balls = new List<GetHitBallEntity>();

        public GetHitBallEntity GetBall(int index) { return index >= 0 && index < balls.Count ? balls[index] : null; }

        public bool NoBallsActivelyInMatch() { return balls.TrueForAll(b => b == null); }
    }

    public static class AudioHandler
    {
        public static string currentMusic;

        public static string GetCurrentMusic() { return currentMusic; }
    }
}

namespace LLScreen
{
    public sealed class GameHudPlayerInfo : MonoBehaviour
    {
        public Player shownPlayer;
        public TextLabel lbName;
    }

    public sealed class ScreenGameHud : MonoBehaviour
    {
        public static ScreenGameHud instance;
        public static HitableEntity hitStunEntity;
        public static bool hitStunReduced;

        public GameHudPlayerInfo[] playerInfos = new GameHudPlayerInfo[4];
        public bool onlyShowPlayerInfo0;
        public int shownSpeedTarget;
        public TextLabel lbTrack;
        public Transform rtBoomBox;
    }
}
