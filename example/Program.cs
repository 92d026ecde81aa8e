// The host's part: loads NeonHUD as BepInEx's loader does, builds a two-player match from the
// game's stand-in, steps frames at 60 fps pressing the keys asked, and prints what the last
// frame drew. The working directory is the game's folder; BepInEx/ is written under it.
//   dotnet run --project example -- --seconds 4 F9@2
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameplayEntities;
using LLHandlers;
using LLScreen;
using NeonHud;
using UnityEngine;
using UnityEngine.SceneManagement;

// Builds a two-player match scene and drives NeonHUD through it frame by frame via Host, then
// prints the labels recorded in the final frame and the game HUD's scales. Arguments are either
// --seconds N or KEY@TIME pairs. The key list is checked every frame, so each press lands on the
// single frame nearest its time. The ball's hitstun timer is advanced by hand each frame so the
// release meter has something moving to show.
float seconds = 3f;
var keys = new List<(KeyCode Key, float At)>();
for (int i = 0; i < args.Length; i++)
{
    // ++i takes the next argument as the length in seconds, parsed with invariant culture so "2.5"
    // works on any locale.
    if (args[i] == "--seconds") { seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); continue; }
    // Any other argument must be KEY@SECONDS, so F9@2 gives (KeyCode.F9, 2.0). The key name is
    // matched case-insensitively, and an argument without the @ part throws.
    string[] parts = args[i].Split('@');
    keys.Add(((KeyCode)Enum.Parse(typeof(KeyCode), parts[0], true), float.Parse(parts[1], CultureInfo.InvariantCulture)));
}

// Converts to 32.32 fixed point by scaling by 2^32 and truncating: 1.5 becomes a raw value of
// 6442450944.
static FixedPointInt Fix(double value) { return new FixedPointInt((long)(value * 4294967296.0)); }

SceneManager.LoadScene("Stadium");
// AddComponent runs the plugin's Awake at once, so the Stadium scene is already current when the
// plugin starts.
new GameObject("BepInEx_Manager").AddComponent<NeonHudPlugin>();

var hudObject = new GameObject("ScreenGameHud");
var hud = hudObject.AddComponent<ScreenGameHud>();
ScreenGameHud.instance = hud;
// 142 is the value read through the default speed path
// find:LLScreen.ScreenGameHud::shownSpeedTarget.
hud.shownSpeedTarget = 142;
var trackObject = new GameObject("lbTrack");
trackObject.transform.parent = hudObject.transform;
hud.lbTrack = trackObject.AddComponent<TextLabel>();
hud.lbTrack.text = "Subway Rush";
var boomBox = new GameObject("BoomBox");
boomBox.transform.parent = hudObject.transform;
hud.rtBoomBox = boomBox.transform;

// Each tuple is name, character, hp, stocks and team. Ann's name carries rich-text tags, and hp is
// a double that Fix turns into fixed point.
var players = new[] { ("<b>Ann</b>", Character.KID, 82.0, 3, Team.RED), ("Bo", Character.CANDY, 40.0, 2, Team.BLUE) };
for (int i = 0; i < players.Length; i++)
{
    var (name, character, hp, stocks, team) = players[i];
    var infoObject = new GameObject("PlayerInfo" + i);
    infoObject.transform.parent = hudObject.transform;
    var info = infoObject.AddComponent<GameHudPlayerInfo>();
    info.lbName = infoObject.AddComponent<TextLabel>();
    info.lbName.text = name;
    var entity = new GameObject("Player" + i).AddComponent<PlayerEntity>();
    entity.character = character;
    entity.playerData = new PlayerData { hp = Fix(hp), energy = 120, stocks = stocks, team = team };
    info.shownPlayer = new Player { JCCIAMJEODH = entity };
    // Slots are filled by index, and any slot left unfilled stays null, which the final print
    // skips.
    hud.playerInfos[i] = info;
}

var ball = new GameObject("Ball").AddComponent<GetHitBallEntity>();
ball.damage = Fix(25);
ball.hitableData.hitstunDuration = Fix(1.5);
ScreenGameHud.hitStunEntity = ball;
BallHandler.instance = new BallHandler();
BallHandler.instance.balls.Add(ball);
// One frame of 1/60 s in fixed point; the hitstun step in the frame loop adds exactly this raw
// amount.
World.FDELTA_TIME = Fix(1.0 / 60.0);
World.state = World.State.GAME;
JOMBNFKIHIC.GIGAKBJGFDI = new JOMBNFKIHIC { BKKMIBGLAEC = HpFactor.HP_100, IKGAIFLLLAG = 200 };
NCMFHODLNAJ.GIGAKBJGFDI = new NCMFHODLNAJ();

var music = new GameObject("Music").AddComponent<AudioSource>();
music.clip = new AudioClip { name = "bgm_SubwayRush_loop", length = 150f };
music.loop = true;
music.isPlaying = true;
AudioHandler.currentMusic = music.clip.name;
var spectrum = new float[1024];
// The spectrum falls off with frequency: bin 0 is 0.2, and bin 20 is 0.2 / (1 + 1) = 0.1.
for (int b = 0; b < spectrum.Length; b++) spectrum[b] = 0.2f / (1f + b * 0.05f);
var output = new float[256];
// A sine wave of amplitude 0.3 that repeats about every 31.4 samples (2π / 0.2).
for (int n = 0; n < output.Length; n++) output[n] = 0.3f * (float)Math.Sin(n * 0.2);
Host.SetAudio(spectrum, output);

// Four seconds gives 240 frames; the rounding keeps fractional lengths such as 2.5 s at exactly
// 150 frames.
int frames = (int)Math.Round(seconds * 60f);
for (int f = 0; f < frames; f++)
{
    float now = f / 60f;
    // A key fires on the frame whose time lies within half a frame of its At. For F9@2 that is
    // frame 120 (now = 2.0) and no other.
    foreach (var k in keys) if (now < k.At + 0.5f / 60f && now >= k.At - 0.5f / 60f) Host.Press(k.Key);
    // The clock counts down from 180 and drops one whole second every 60 frames.
    World.timeLeftSecs = 180 - (int)now;
    var stun = ball.hitableData;
    stun.hitstunTimer = new FixedPointInt(stun.hitstunTimer.rawValue + World.FDELTA_TIME.rawValue);
    // Once the timer passes the 1.5 s duration plus 0.5 s, it wraps back to zero, so the meter
    // cycles about every two seconds.
    if (stun.hitstunTimer.rawValue > stun.hitstunDuration.rawValue + Fix(0.5).rawValue) stun.hitstunTimer = new FixedPointInt(0);
    Host.Frame(1f / 60f);
}

Console.WriteLine();
Console.WriteLine("Texts drawn in the last frame (x, y, text):");
// Only label records are listed; boxes and textures are skipped. {0,7:0} right-aligns x in seven
// columns with no decimals.
foreach (var d in Host.Drawn.Where(d => d.Kind == "label"))
    Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0,7:0} {1,6:0}  {2}", d.Rect.x, d.Rect.y, d.Text));
Console.WriteLine();
// Shows whether the plugin has scaled the game's own HUD parts down to zero after the last frame.
Console.WriteLine("Game HUD scales: rtBoomBox " + hud.rtBoomBox.localScale + ", " + string.Join(", ", hud.playerInfos.Where(p => p != null).Select(p => p.name + " " + p.transform.localScale)));
