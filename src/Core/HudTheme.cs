/*
 * Holds mutable HUD settings with defaults: colours built by Col.FromHex, feature switches, and
 * speed, timer and release thresholds.
 */
namespace NeonHud.Core
{
    // Theme colours as hex strings: #07070DE0 #00F0FF #FF2A6D #FCEE0A #FF003C #E8FBFF / reduced #B026FF.
    public sealed class HudTheme
    {
        /// <summary>
        /// Background alone uses an eight-digit hex string and passes Col.Black as the second
        /// argument; every other colour passes Col.White.
        /// </summary>
        public Col Background = Col.FromHex("#07070DE0", Col.Black);
        public Col Primary = Col.FromHex("#00F0FF", Col.White);
        public Col Secondary = Col.FromHex("#FF2A6D", Col.White);
        public Col Accent = Col.FromHex("#FCEE0A", Col.White);
        public Col Warn = Col.FromHex("#FF003C", Col.White);
        public Col Text = Col.FromHex("#E8FBFF", Col.White);
        /// <summary>
        /// Hit uses the same hex string as Accent.
        /// </summary>
        public Col Hit = Col.FromHex("#FCEE0A", Col.White);
        public Col Ghost = Col.FromHex("#FFFFFF", Col.White);
        public Col Reduced = Col.FromHex("#B026FF", Col.White);

        public float Opacity = 1f;
        public string Title = "NEON//LEAGUE";
        public bool Compact = true;
        public bool Scanlines = true;
        public bool Chromatic = true;
        public bool Glitch = true;
        public bool Spectrum = true;
        public bool DataLog = true;
        public bool ReactiveColours = true;
        public bool JapaneseAccents = true;
        public bool TimerCountsDown;
        /// <summary>
        /// The three tier values rise from 40 to 100 to 200.
        /// </summary>
        public float Tier1 = 40f, Tier2 = 100f, Tier3 = 200f;
        public float SpeedBarMax = 600f;
        public float TimerWarnSeconds = 30f;
        public bool ShowRelease = true;
        public float ReleaseWindow = 0.8f;
        public bool PlayerCards = true;
        public bool PlayerBand = true;
        // Team colours, indexed: 0 red, 1 blue, 2 yellow, 3 green, 4 none/white.
        public Col[] TeamColours = { Col.FromHex("#FF3B4E", Col.White), Col.FromHex("#2FA8FF", Col.White), Col.FromHex("#FCEE0A", Col.White), Col.FromHex("#39FF5A", Col.White), Col.FromHex("#E8FBFF", Col.White) };
    }
}
