/*
 * Binds every user setting of the HUD to a BepInEx config file, grouped into the General,
 * PlayerCards, Theme, Effects, Data and Internal sections, and then rewrites stale stored values
 * once per config version. The constructor binds all entries first and calls Migrate last, because
 * Migrate reads and overwrites entries by comparing them with earlier default strings. ApplyTo
 * then copies the live entry values into a HudTheme. Colours come from the hex settings when the
 * preset is Custom and from Palettes otherwise, while the flags and thresholds are copied across
 * unchanged.
 */
using BepInEx.Configuration;
using NeonHud.Core;
using UnityEngine;

namespace NeonHud
{
    /// <summary>Everything the user can tweak, in F6-reloadable config.</summary>
    internal sealed class HudConfig
    {
        /// <summary>LLB's own speed display, as it reads its <c>shownSpeedTarget</c> field in-game.</summary>
        public const string LlbSpeed = "feed|find:LLScreen.ScreenGameHud::shownSpeedTarget";
        /// <summary>
        /// Tried left to right: the feed value first, then a reflected call to
        /// World::GetTimeLeftSecs(), then the elapsed-since-scene-load fallback, which counts up.
        /// </summary>
        public const string LlbTimer = "feed|reflect:World::GetTimeLeftSecs()|elapsed";
        /// <summary>
        /// Five fallbacks in order: the feed, the text of the game HUD's lbTrack label, the
        /// reflected AudioHandler current music, the longest playing audio clip, and finally the
        /// scene name.
        /// </summary>
        public const string LlbSong = "feed|find:LLScreen.ScreenGameHud::lbTrack.text|reflect:LLHandlers.AudioHandler::GetCurrentMusic()|audio|scene";
        /// <summary>
        /// Default for VanillaHudElements; Migrate also compares HideVanillaObjects against it so
        /// the same object isn't listed in both settings.
        /// </summary>
        public const string LlbVanillaHud = "find:LLScreen.ScreenGameHud::rtBoomBox";
        /// <summary>
        /// One find: path per playerInfos slot, 0 to 3, joined with ';' as the VanillaHudElements
        /// syntax expects.
        /// </summary>
        public const string LlbVanillaPlayers = "find:LLScreen.ScreenGameHud::playerInfos[0]; find:LLScreen.ScreenGameHud::playerInfos[1]; find:LLScreen.ScreenGameHud::playerInfos[2]; find:LLScreen.ScreenGameHud::playerInfos[3]";
        /// <summary>
        /// Value Migrate recognises in VanillaHudElements and replaces with LlbVanillaHud whenever
        /// the stored ConfigVersion is below 3; nothing else reads it.
        /// </summary>
        const string V11VanillaHud = "find:LLScreen.ScreenGameHud::imtextSpeed; find:LLScreen.ScreenGameHud::imtextTime; find:LLScreen.ScreenGameHud::lbTrack";
        /// <summary>
        /// A stored ConfigVersion at or above this value makes Migrate return at once.
        /// </summary>
        const int CurrentConfigVersion = 3; // bump when a default changes so Migrate() runs again

        public readonly ConfigEntry<bool> Enabled;
        public readonly ConfigEntry<bool> OnlyInMatch;
        public readonly ConfigEntry<bool> HideVanillaHud;
        public readonly ConfigEntry<KeyboardShortcut> ToggleKey;
        public readonly ConfigEntry<KeyboardShortcut> DemoKey;
        public readonly ConfigEntry<KeyboardShortcut> DumpKey;
        public readonly ConfigEntry<KeyboardShortcut> ReloadKey;
        public readonly ConfigEntry<KeyboardShortcut> VanillaKey;

        /// <summary>
        /// Offsets are in 1080p pixels and Scale is limited to 0.3–3 by Range.
        /// </summary>
        public readonly ConfigEntry<HudAnchor> Anchor;
        public readonly ConfigEntry<HudLayout> Layout;
        public readonly ConfigEntry<float> Scale;
        public readonly ConfigEntry<float> OffsetX, OffsetY;
        public readonly ConfigEntry<float> Opacity;
        public readonly ConfigEntry<string> FontName;
        public readonly ConfigEntry<string> ShowInScenes;
        public readonly ConfigEntry<string> HideInScenes;
        public readonly ConfigEntry<string> MatchScreenType;

        public readonly ConfigEntry<string> VanillaHudElements;
        public readonly ConfigEntry<string> HideVanillaObjects;

        public readonly ConfigEntry<bool> PlayerCards;
        public readonly ConfigEntry<bool> PlayerBand;
        public readonly ConfigEntry<string> VanillaPlayerElements;
        public readonly ConfigEntry<float> PlayerCardsOffsetY;
        public readonly ConfigEntry<float> PlayerCardsScale;
        /// <summary>
        /// Copied into theme TeamColours indices 0–3, in this order, but only when Preset is
        /// Custom.
        /// </summary>
        public readonly ConfigEntry<string> TeamRed, TeamBlue, TeamYellow, TeamGreen;

        public readonly ConfigEntry<ThemePreset> Preset;
        /// <summary>
        /// Hex strings parsed by Col.FromHex in ApplyTo, with the theme's current colour passed as
        /// the second argument; Palettes ignores them for non-Custom presets.
        /// </summary>
        public readonly ConfigEntry<string> Background, Primary, Secondary, Accent, Warn, TextColour;
        public readonly ConfigEntry<string> Title;
        public readonly ConfigEntry<string> HitColour, GhostColour;

        public readonly ConfigEntry<bool> Scanlines, Chromatic, Glitch, Spectrum, DataLog, ReactiveColours, JapaneseAccents, ReleaseMeter;
        public readonly ConfigEntry<float> SpectrumGainDb;
        public readonly ConfigEntry<float> ReleaseWindow;
        public readonly ConfigEntry<string> ReducedColour;

        /// <summary>
        /// Free-form source strings using the '|' fallback syntax described in SourceHelp; this
        /// class stores them and doesn't parse them.
        /// </summary>
        public readonly ConfigEntry<string> SpeedSource, TimerSource, SongSource;
        public readonly ConfigEntry<string> ReleaseSource;
        public readonly ConfigEntry<float> SpeedMultiplier, TimerMultiplier;
        /// <summary>
        /// Copied to the theme as the speed colour thresholds; the defaults rise 40, 100, 200.
        /// </summary>
        public readonly ConfigEntry<float> Tier1, Tier2, Tier3;
        public readonly ConfigEntry<float> SpeedBarMax;
        public readonly ConfigEntry<float> TimerWarnSeconds;
        public readonly ConfigEntry<bool> TimerCountsDown;

        // Internal.
        readonly ConfigEntry<int> ConfigVersion;

        /// <summary>
        /// Used as the description of SpeedSource; the Timer and Song descriptions point back to it
        /// rather than repeating it.
        /// </summary>
        const string SourceHelp =
            "Where the value comes from. Try several with '|', first that gives a usable value wins.\n" +
            "  feed                     - pushed by another plugin via NeonHud.NeonHudFeed\n" +
            "  reflect:Type::a.b[0].c   - static member path (fields, properties, Method(1) calls, [i] indexers)\n" +
            "  find:Type::a.b           - member path on Object.FindObjectOfType(Type)\n" +
            "  ui:Path/To/TextObject    - read the text of a vanilla HUD label\n" +
            "  track:Path/To/Object     - (speed) how fast that object moves\n" +
            "  elapsed                  - (timer) seconds since the scene loaded\n" +
            "  audio / scene            - (song) longest playing music clip / scene name\n" +
            "  static:TEXT | none\n" +
            "Press the dump key in a match to get copy-paste candidates in BepInEx/NeonHUD_dump.txt.";

        /// <summary>
        /// A shortcut made from one key with an empty modifier array, so no other key has to be
        /// held.
        /// </summary>
        static KeyboardShortcut Key(KeyCode key) { return new KeyboardShortcut(key, new KeyCode[0]); }

        /// <summary>
        /// Attaches an AcceptableValueRange so BepInEx keeps the float within [min, max]; used for
        /// Scale, Opacity, SpectrumGainDb and ReleaseWindow.
        /// </summary>
        static ConfigDescription Range(string description, float min, float max)
        {
            return new ConfigDescription(description, new AcceptableValueRange<float>(min, max), new object[0]);
        }

        /// <summary>
        /// Each Bind returns the value already in the file under that section and key, or the given
        /// default when the key is missing. All entries must exist before Migrate runs, because
        /// Migrate reads the Data and General entries.
        /// </summary>
        public HudConfig(ConfigFile cfg)
        {
            Enabled = cfg.Bind("General", "Enabled", true, "Master switch.");
            // Match detection is based on MatchScreenType, which is bound on the next line and
            // defaults to the type named in LlbVanillaHud.
            OnlyInMatch = cfg.Bind("General", "OnlyInMatch", true, "Only show the HUD during a match (while MatchScreenType exists). Demo mode always shows.");
            MatchScreenType = cfg.Bind("General", "MatchScreenType", "LLScreen.ScreenGameHud", "Type whose presence means a match is running.");
            ToggleKey = cfg.Bind("General", "ToggleKey", Key(KeyCode.F7), "Show/hide the HUD.");
            VanillaKey = cfg.Bind("General", "VanillaHudKey", Key(KeyCode.F8), "Toggle hiding the game's own speed/timer/track display (saved to HideVanillaHud).");
            DemoKey = cfg.Bind("General", "DemoKey", Key(KeyCode.F10), "Toggle demo data (preview the HUD without linking anything).");
            DumpKey = cfg.Bind("General", "DumpKey", Key(KeyCode.F9), "Write BepInEx/NeonHUD_dump.txt with linkable objects and members.");
            ReloadKey = cfg.Bind("General", "ReloadKey", Key(KeyCode.F6), "Reload this config file from disk without restarting.");
            Anchor = cfg.Bind("General", "Anchor", HudAnchor.Bottom, "Screen edge the HUD sits on.");
            Layout = cfg.Bind("General", "Layout", HudLayout.Compact, "Compact = small HUD (release meter, song, speed, timer, slim spectrum) and slim player cards. Full = the big layout with telemetry and decoration.");
            Scale = cfg.Bind("General", "Scale", 1f, Range("Size of the bottom HUD (1 = designed for 1080p, scales with resolution). Try 0.8 for smaller.", 0.3f, 3f));
            OffsetX = cfg.Bind("General", "OffsetX", 0f, "Horizontal nudge in 1080p pixels.");
            OffsetY = cfg.Bind("General", "OffsetY", 12f, "Distance from the anchored edge in 1080p pixels.");
            Opacity = cfg.Bind("General", "Opacity", 1f, Range("Overall HUD opacity.", 0.1f, 1f));
            FontName = cfg.Bind("General", "FontName", "", "Font for HUD text: a font the game has loaded (see dump) or an installed OS font. Empty = Unity default.");
            ShowInScenes = cfg.Bind("General", "ShowInScenes", "", "Comma list of scene names to show the HUD in. Empty = all scenes.");
            HideInScenes = cfg.Bind("General", "HideInScenes", "", "Comma list of scene names to never show the HUD in (e.g. menus).");

            // Off by default; VanillaKey is bound to F8, and this description says that key
            // toggles this value.
            HideVanillaHud = cfg.Bind("General", "HideVanillaHud", false, "Hide the game's own bottom HUD cluster (speed, timer, track, hitstun bars) while NeonHUD shows. F8 toggles.");
            VanillaHudElements = cfg.Bind("General", "VanillaHudElements", LlbVanillaHud, "What HideVanillaHud hides: ';'-separated member paths (find:/reflect:) or GameObject paths.");
            HideVanillaObjects = cfg.Bind("General", "HideVanillaObjects", "", "Extra GameObject paths (from the dump) hidden along with VanillaHudElements.");
            // Defaults to all four player panel slots; per its description it is hidden only while
            // the player cards are on.
            VanillaPlayerElements = cfg.Bind("General", "VanillaPlayerElements", LlbVanillaPlayers, "The game's player panels, hidden by F8 while NeonHUD's player cards are on.");
            PlayerCards = cfg.Bind("PlayerCards", "Enabled", true, "Neon player cards along the top: HP (with ball-threat overlay and LETHAL warning), energy, stocks/points.");
            PlayerBand = cfg.Bind("PlayerCards", "Background", true, "Dark background band behind the player cards.");
            PlayerCardsOffsetY = cfg.Bind("PlayerCards", "OffsetY", 0f, "Move the cards down from the top edge (1080p pixels).");
            PlayerCardsScale = cfg.Bind("PlayerCards", "Scale", 1f, Range("Size of the player cards, separate from the bottom HUD's Scale.", 0.3f, 3f));
            // Only the first team entry has a description; the other three share it and bind with
            // empty text.
            TeamRed = cfg.Bind("PlayerCards", "TeamRed", "#FF3B4E", "Custom preset only. Team colours, in the game's team order.");
            TeamBlue = cfg.Bind("PlayerCards", "TeamBlue", "#2FA8FF", "");
            TeamYellow = cfg.Bind("PlayerCards", "TeamYellow", "#FCEE0A", "");
            TeamGreen = cfg.Bind("PlayerCards", "TeamGreen", "#39FF5A", "");

            // Mono is the default preset, so the colour entries below take effect only after the
            // user switches Preset to Custom.
            Preset = cfg.Bind("Theme", "Preset", ThemePreset.Mono, "Mono = black & white with purple highlights. Neon = cyan / magenta / yellow. Custom = use the colours below (they start as the Neon values).");
            Background = cfg.Bind("Theme", "Background", "#07070DE0", "Custom preset only. Panel fill, #RRGGBB or #RRGGBBAA.");
            Primary = cfg.Bind("Theme", "Primary", "#00F0FF", "Main neon (cyan).");
            Secondary = cfg.Bind("Theme", "Secondary", "#FF2A6D", "Second neon (magenta).");
            Accent = cfg.Bind("Theme", "Accent", "#FCEE0A", "Label tabs / highlights (yellow).");
            Warn = cfg.Bind("Theme", "Warn", "#FF003C", "Critical speed / timer warning (red).");
            TextColour = cfg.Bind("Theme", "Text", "#E8FBFF", "Main text colour.");
            ReducedColour = cfg.Bind("Theme", "Reduced", "#B026FF", "Custom preset only. Release meter colour during the game's 'reduced' hitstun.");
            HitColour = cfg.Bind("Theme", "Hit", "#FCEE0A", "Custom preset only. Release window and SP READY ('act now').");
            GhostColour = cfg.Bind("Theme", "DamageGhost", "#FFFFFF", "Custom preset only. Chunk of HP just lost on the player cards.");
            Title = cfg.Bind("Theme", "Title", "NEON//LEAGUE", "Logo text under the speed panel.");
            Scanlines = cfg.Bind("Effects", "Scanlines", true, "CRT scanlines over panels.");
            Chromatic = cfg.Bind("Effects", "ChromaticAberration", true, "Magenta/cyan split on digits and title.");
            Glitch = cfg.Bind("Effects", "Glitch", true, "Slice glitch on hits plus rare idle flicker.");
            Spectrum = cfg.Bind("Effects", "Spectrum", true, "Live audio spectrum bars.");
            DataLog = cfg.Bind("Effects", "DataLog", true, "Scrolling hex log behind the speed digits.");
            ReactiveColours = cfg.Bind("Effects", "ReactiveColours", true, "Speed panel changes colour with ball speed tier.");
            JapaneseAccents = cfg.Bind("Effects", "JapaneseAccents", true, "Small katakana/kanji labels. Turn off if they show as boxes.");
            SpectrumGainDb = cfg.Bind("Effects", "SpectrumGainDb", 0f, Range("Raise if the bars look too low, lower if they're pinned.", -30f, 30f));
            ReleaseMeter = cfg.Bind("Effects", "ReleaseMeter", true, "Show the release (ball hitstun) meter above the HUD.");
            // With the default 0.8, a hitstun of 1 second turns yellow at 0.8 s, which leaves the
            // last 20% as the window.
            ReleaseWindow = cfg.Bind("Effects", "ReleaseWindow", 0.8f, Range("How far through the hitstun the meter turns yellow ('hit now'). 0.8 = last 20%.", 0.3f, 0.99f));
            // Defaults to the LLB shownSpeedTarget field read, with no fallback; a file still
            // holding plain "feed" is upgraded by Migrate.
            SpeedSource = cfg.Bind("Data", "SpeedSource", LlbSpeed, SourceHelp);
            SpeedMultiplier = cfg.Bind("Data", "SpeedMultiplier", 1f, "Speed value is multiplied by this (calibrate track: or fixed-point values).");
            TimerSource = cfg.Bind("Data", "TimerSource", LlbTimer, "Seconds (number) or \"m:ss\" text. See SpeedSource for the syntax.");
            TimerMultiplier = cfg.Bind("Data", "TimerMultiplier", 1f, "Timer value is multiplied by this (e.g. 0.016667 if the game stores frames).");
            TimerCountsDown = cfg.Bind("Data", "TimerCountsDown", true, "The linked timer counts down (enables the low-time warning). The 'elapsed' fallback always counts up.");
            TimerWarnSeconds = cfg.Bind("Data", "TimerWarnSeconds", 30f, "Blink red below this many seconds (countdown timers only).");
            SongSource = cfg.Bind("Data", "SongSource", LlbSong, "Now-playing text. See SpeedSource for the syntax.");
            // 'llb' is a keyword of its own here and not one of the SourceHelp prefixes; the
            // default tries the feed before the built-in reader.
            ReleaseSource = cfg.Bind("Data", "ReleaseSource", "feed|llb", "Release meter data. 'llb' = the ball's hitstun timer exactly as LLB's own HUD reads it; 'feed' = NeonHudFeed.SetRelease from another plugin; 'none' = off. '|' tries in order.");
            Tier1 = cfg.Bind("Data", "SpeedTierHeating", 40f, "Speed where the panel turns yellow.");
            Tier2 = cfg.Bind("Data", "SpeedTierOverdrive", 100f, "Speed where it turns magenta.");
            Tier3 = cfg.Bind("Data", "SpeedTierCritical", 200f, "Speed where it turns red with hazard stripes.");
            SpeedBarMax = cfg.Bind("Data", "SpeedBarMax", 600f, "Speed that fills the segment bar (log scale).");
            // Bound last, so Migrate can read every other entry and then stamp this one.
            ConfigVersion = cfg.Bind("Internal", "ConfigVersion", 0, "Used to upgrade old settings. Don't edit.");
            Migrate();
        }

        /// <summary>
        /// The blocks add up: a stored version of 0 or 1 runs both, a stored 2 runs only the
        /// second, and 3 or higher returns early. Each string is replaced only when it exactly
        /// equals a specific earlier default, so any value the user has edited is left alone.
        /// </summary>
        void Migrate()
        {
            if (ConfigVersion.Value >= CurrentConfigVersion) return;
            if (ConfigVersion.Value < 2)
            {
                // Exact matches only: "feed" becomes LlbSpeed, but a value such as "feed|none" is
                // kept.
                if (SpeedSource.Value == "feed") SpeedSource.Value = LlbSpeed;
                if (TimerSource.Value == "feed|elapsed") TimerSource.Value = LlbTimer;
                if (SongSource.Value == "feed|audio|scene") SongSource.Value = LlbSong;
                // Unlike the string checks above, this sets TimerCountsDown to true whatever the
                // user chose, but only for files stored below version 2.
                if (!TimerCountsDown.Value) TimerCountsDown.Value = true;
            }
            if (ConfigVersion.Value < 3)
            {
                if (VanillaHudElements.Value == V11VanillaHud) VanillaHudElements.Value = LlbVanillaHud;
                // Coerces null to empty and trims it, so padded copies of the redundant values
                // still match the test below.
                var objs = (HideVanillaObjects.Value ?? "").Trim();
                // Both strings only repeat what VanillaHudElements already hides by default, so
                // HideVanillaObjects is emptied rather than listing the object twice.
                if (objs == "find:LLScreen.ScreenGameHud" || objs == LlbVanillaHud)
                    HideVanillaObjects.Value = "";
            }
            // Stamped after both blocks. For example, a stored 1 runs both blocks and becomes 3,
            // and the next construction returns at the first check.
            ConfigVersion.Value = CurrentConfigVersion;
        }

        /// <summary>Fold the colour settings into the theme. Called whenever the HUD is (re)built.</summary>
        public void ApplyTo(HudTheme t)
        {
            // Each colour is parsed on its own and falls into its own theme field, so every hex
            // entry is handled separately. The four team colours map to TeamColours indices 0 to
            // 3.
            if (Preset.Value == ThemePreset.Custom)
            {
                t.Background = Col.FromHex(Background.Value, t.Background);
                t.Primary = Col.FromHex(Primary.Value, t.Primary);
                t.Secondary = Col.FromHex(Secondary.Value, t.Secondary);
                t.Accent = Col.FromHex(Accent.Value, t.Accent);
                t.Warn = Col.FromHex(Warn.Value, t.Warn);
                t.Text = Col.FromHex(TextColour.Value, t.Text);
                t.Hit = Col.FromHex(HitColour.Value, t.Hit);
                t.Ghost = Col.FromHex(GhostColour.Value, t.Ghost);
                t.Reduced = Col.FromHex(ReducedColour.Value, t.Reduced);
                t.TeamColours[0] = Col.FromHex(TeamRed.Value, t.TeamColours[0]);
                t.TeamColours[1] = Col.FromHex(TeamBlue.Value, t.TeamColours[1]);
                t.TeamColours[2] = Col.FromHex(TeamYellow.Value, t.TeamColours[2]);
                t.TeamColours[3] = Col.FromHex(TeamGreen.Value, t.TeamColours[3]);
            }
            else Palettes.Apply(t, Preset.Value);

            // A null Title becomes an empty string, so the theme always receives a string.
            t.Title = Title.Value ?? "";
            t.Opacity = Opacity.Value;
            // Only the Compact layout sets this to true; any other HudLayout value gives the full
            // layout.
            t.Compact = Layout.Value == HudLayout.Compact;
            t.Scanlines = Scanlines.Value;
            t.Chromatic = Chromatic.Value;
            t.Glitch = Glitch.Value;
            t.Spectrum = Spectrum.Value;
            t.DataLog = DataLog.Value;
            t.ReactiveColours = ReactiveColours.Value;
            t.JapaneseAccents = JapaneseAccents.Value;
            // The theme field has a different name from the setting: ReleaseMeter maps to
            // ShowRelease.
            t.ShowRelease = ReleaseMeter.Value;
            t.ReleaseWindow = ReleaseWindow.Value;
            t.PlayerCards = PlayerCards.Value;
            t.PlayerBand = PlayerBand.Value;
            // Copied exactly as stored, so the order the tiers apply in depends on the values the
            // user has entered.
            t.Tier1 = Tier1.Value; t.Tier2 = Tier2.Value; t.Tier3 = Tier3.Value;
            t.SpeedBarMax = SpeedBarMax.Value;
            // Copies the countdown flag and warning threshold, which together turn on the red
            // blink below TimerWarnSeconds, 30 s by default.
            t.TimerCountsDown = TimerCountsDown.Value;
            t.TimerWarnSeconds = TimerWarnSeconds.Value;
        }
    }
}
