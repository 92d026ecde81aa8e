/*
 * Reads the game's live player state every frame through reflection and copies it into PlayerCard
 * objects for the HUD. Bind resolves every field and method once. It retries with a growing delay
 * while the HUD type cannot be found, and stops for good when any required member is missing. Read
 * then fetches the match settings and the active ball once per frame and walks the HUD's
 * player-info slots. For each slot it turns fixed-point health, energy and ball damage into
 * fractions and takes the score from the game-mode object. Any exception makes Read return false,
 * telling the caller to disable the cards.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using NeonHud.Core;
using UnityEngine;

namespace NeonHud
{
    /// <summary>
    /// Live per-frame reads from the LLBlaze player-data chain:
    ///   ScreenGameHud.instance.playerInfos[i].shownPlayer -> PlayerEntity
    ///     -> playerData {team, hp, energy, stocks, points} + PlayerEntity.character
    /// plus score from the game-mode singleton (NCMFHODLNAJ.GIGAKBJGFDI) via its
    /// GetScore(player, out stocks, out points) method, and live ball damage per team.
    /// Everything degrades: a missing object returns Present=false; a binding failure
    /// disables the cards for the session; a throwing frame disables them too.
    /// </summary>
    internal sealed class LlbPlayers
    {
        /// <summary>
        /// Lookup flags for static and for instance members of either visibility.
        /// </summary>
        private const BindingFlags S = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        private const BindingFlags I = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        /// <summary>
        /// Dividing a raw fixed-point long by this gives its real value; e.g. a raw 50 * 2^32 is
        /// 50.0.
        /// </summary>
        private const double FixOne = 4294967296.0;  // LLBlaze fixed-point scaling (32 fractional bits)
        private readonly ManualLogSource _log;
        /// <summary>
        /// _bound means all members are resolved; _broken means a required member was missing or a
        /// read threw. _nextBind and _retry pace the retries while the HUD type is absent.
        /// </summary>
        private bool _bound;
        private bool _broken;
        private float _nextBind;
        /// <summary>
        /// Retry delay in seconds, doubled after each miss up to 30: 2, 4, 8, 16, 30, 30 and so on.
        /// </summary>
        private float _retry = 2f;

        private FieldInfo _hudInstance, _infos, _onlyP0, _shownPlayer, _lbName;
        private FieldInfo _playerEntity, _playerData, _character, _hp, _energy, _stocks, _points, _team, _raw;
        private FieldInfo _settings, _hpFactor, _energyMax;        // resolved JOMBNFKIHIC fields
        private FieldInfo _mode;                                    // NCMFHODLNAJ.GIGAKBJGFDI
        private MethodInfo _pointsMode;                             // settings: points scoring
        private MethodInfo _score;                                  // NCMFHODLNAJ.BPDKCCGOHPO
        private FieldInfo _ballHandler, _worldState;
        private MethodInfo _getBall, _noBalls, _getDamage;

        public LlbPlayers(ManualLogSource log) { _log = log; }

        /// <summary>LLBlaze name fields are richtext wrappers; strip the tags, uppercase,
        /// and cache per slot on the raw string.</summary>
        private readonly string[] _rawNames = new string[4];
        /// <summary>
        /// Starts as empty strings so that an unreadable name (null, matching the initial null raw
        /// entry) returns "" without being rebuilt.
        /// </summary>
        private readonly string[] _cleanNames = { "", "", "", "" };
        /// <summary>Reused argument arrays for the per-frame reflection calls.</summary>
        private readonly object[] _scoreArgs = new object[3];
        /// <summary>
        /// Always asks GetBall for ball index 0.
        /// </summary>
        private readonly object[] _ballArgs = new object[] { 0 };
        private readonly object[] _teamArg = new object[1];

        /// <summary>Fills cards[0..3] (Present=false for anything not present).
        /// Returns false when the mirror is unavailable and the caller should disable.</summary>
        public bool Read(PlayerCard[] cards, float now)
        {
            // Cleared first so that every early return leaves no stale card marked present.
            for (int i = 0; i < cards.Length; i++) cards[i].Present = false;
            if (!Bind(now)) return false;
            try
            {
                UnityEngine.Object hud = _hudInstance.GetValue(null) as UnityEngine.Object;
                // A missing HUD or slot array is not an error: the cards stay absent and Read
                // returns true.
                if (hud == null) return true;
                Array infos = _infos.GetValue(hud) as Array;
                if (infos == null) return true;
                bool onlyP0 = _onlyP0 != null && (bool)_onlyP0.GetValue(hud);
                object cfg = _settings.GetValue(null);
                // The HP factor is read by its enum name; without a settings object it is treated
                // as the 100-point default.
                string factor = cfg != null ? _hpFactor.GetValue(cfg).ToString() : "HP_100";
                bool inf = factor == "OFF";
                // HpMax also maps "OFF" to 100, so the divisions below never see zero.
                int hpMax = HpMax(factor);
                int maxEnergy = cfg != null ? (int)_energyMax.GetValue(cfg) : 0;
                // Whether the match is scored by points rather than stocks.
                bool pointsMode = cfg != null && _pointsMode != null
                                  && (bool)_pointsMode.Invoke(cfg, null);
                object mode = _mode != null ? _mode.GetValue(null) : null;
                // Live ball damage per team while a ball is in play (GetHitBallEntity.GetDamage);
                // the ball is fetched once per frame, only during gameplay with a ball active.
                object hit = null; bool hitOn = false;
                object bh = _ballHandler.GetValue(null);
                if (bh != null)
                {
                    hitOn = Convert.ToInt32(_worldState.GetValue(null)) == 1  // World.State.GAME
                            && !(bool)_noBalls.Invoke(bh, null);
                    if (hitOn) { hit = _getBall.Invoke(bh, _ballArgs); }
                    // Unity's null check also discards a ball that was destroyed or that is not a
                    // Unity object, which turns the damage preview off for this frame.
                    if (hit as UnityEngine.Object == null) { hit = null; hitOn = false; }
                }
                // Bounded by both arrays, so a longer slot array never indexes past the cards.
                for (int i = 0; i < cards.Length && i < infos.Length; i++)
                {
                    // While the HUD shows only the first player's info, the other slots stay
                    // absent.
                    if (onlyP0 && i > 0) continue;
                    UnityEngine.Object info = infos.GetValue(i) as UnityEngine.Object;
                    if (info == null) continue;
                    object shown = _shownPlayer.GetValue(info);
                    UnityEngine.Object pe = shown != null ? _playerEntity.GetValue(shown) as UnityEngine.Object : null;
                    // Slots with no info object, entity or player data are skipped and stay
                    // absent.
                    if (pe == null) continue;
                    object data = _playerData.GetValue(pe);
                    if (data == null) continue;
                    PlayerCard card = cards[i];
                    object team = _team.GetValue(data);
                    long rawHp = Raw(_hp.GetValue(data));
                    float hitDmg = 0f; bool lethal = false;
                    // Damage is skipped when HP is infinite, since there is no maximum to take a
                    // fraction of.
                    if (hitOn && !inf)
                    {
                        _teamArg[0] = team;
                        long dmg = Raw(_getDamage.Invoke(hit, _teamArg));
                        // Uses the same health fraction as the bar: a raw 30 * 2^32 with hpMax 100
                        // gives 0.3. Lethal compares the raw values, so 30 damage against 25 HP is
                        // lethal.
                        hitDmg = (float)(dmg / FixOne / hpMax);
                        lethal = dmg >= rawHp;
                    }
                    card.Present = true;
                    // The team value is the game's own enum, converted to its integer for the
                    // card.
                    card.SetIdentity(i, Convert.ToInt32(team),
                        CharacterName(_character.GetValue(pe)), CleanName(i, info));
                    // E.g. a raw 75 * 2^32 with hpMax 150 gives 0.5.
                    card.SetHp((float)(rawHp / FixOne / hpMax), hpMax, inf, hitDmg, lethal, now);
                    int rawEnergy = (int)_energy.GetValue(data);
                    // E.g. 50 of 200 energy gives 0.25; with no maximum the meter reads empty and
                    // is never full.
                    card.Energy01 = maxEnergy > 0 ? (float)rawEnergy / maxEnergy : 0f;
                    card.EnergyFull = maxEnergy > 0 && rawEnergy >= maxEnergy;
                    // Score: the player-data fields, overridden by the game mode's own
                    // score lookup when it is available.
                    int stocks = (int)_stocks.GetValue(data);
                    // -1 when the points field is absent.
                    int points = _points != null ? (int)_points.GetValue(data) : -1;
                    if (mode != null && _score != null)
                    {
                        // The two out arguments are reset to boxed zeros; reflection writes the
                        // method's out values back into the array, and the next lines read them
                        // from there.
                        _scoreArgs[0] = pe; _scoreArgs[1] = 0; _scoreArgs[2] = 0;
                        _score.Invoke(mode, _scoreArgs);
                        stocks = (int)_scoreArgs[1];
                        points = (int)_scoreArgs[2];
                    }
                    card.SetScore(pointsMode, stocks, points);
                }
                return true;
            }
            catch (Exception ex)
            {
                // Unwrap reflection-invoke wrappers so the log names the real cause.
                Exception cause = ex is TargetInvocationException && ex.InnerException != null
                                    ? ex.InnerException : ex;
                // Bind checks _bound before _broken, so once bound this flag alone does not block
                // later reads; the false return is what asks the caller to disable the cards.
                _broken = true;
                _log.LogWarning("Player cards: reading player data failed, cards disabled until "
                                + "config reload: " + cause.GetType().Name + ": " + cause.Message);
                // Cards filled before the failure are cleared so that none is left half-updated.
                for (int i = 0; i < cards.Length; i++) cards[i].Present = false;
                return false;
            }
        }

        /// <summary>FixedPointInt's raw long value.</summary>
        private long Raw(object fixedPoint) { return (long)_raw.GetValue(fixedPoint); }

        /// <summary>
        /// Maps the HP-factor enum name to the health maximum; any other name, including "OFF" and
        /// "HP_100", gives 100.
        /// </summary>
        private static int HpMax(string factor)
        {
            switch (factor)
            {
                case "HP_200": return 200;
                case "HP_175": return 175;
                case "HP_150": return 150;
                case "HP_125": return 125;
                case "HP_75": return 75;
                case "HP_50": return 50;
                default: return 100;
            }
        }

        /// <summary>
        /// Maps the character enum's internal names to display names; unknown names pass through
        /// unchanged, and a null character gives an empty string.
        /// </summary>
        private static string CharacterName(object character)
        {
            string n = character != null ? character.ToString() : "";
            switch (n)
            {
                case "KID": return "RAPTOR";
                case "ROBOT": return "SWITCH";
                case "CANDY": return "CANDYMAN";
                case "BOOM": return "SONATA";
                case "CROC": return "LATCH";
                case "PONG": return "DICE";
                case "BOSS": return "DOOMBOX";
                case "COP": return "NITRO";
                case "ELECTRO": return "GRID";
                case "SKATE": return "JET";
                case "GRAF": return "TOXIC";
                case "BAG": return "DUST & ASHES";
                default: return n;
            }
        }

        /// <summary>Player's own chosen name (the HUD info's lbName text), richtext-stripped and
        /// uppercased; empty when unreadable.</summary>
        private string CleanName(int i, object info)
        {
            string raw = null;
            object label = _lbName != null ? _lbName.GetValue(info) : null;
            if (label != null)
            {
                PropertyInfo tp; FieldInfo tf;
                // Reads whichever accessor TextAccess.Find hands back: the property if there is
                // one, otherwise the field.
                if (TextAccess.Find(label.GetType(), out tp, out tf))
                    raw = (tp != null ? tp.GetValue(label, null) : tf.GetValue(label)) as string;
            }
            // Strings compare by value, so an unchanged label returns the cached result without
            // stripping it again.
            if (raw == _rawNames[i]) return _cleanNames[i];
            _rawNames[i] = raw;
            if (raw == null) return _cleanNames[i] = "";
            var b = new System.Text.StringBuilder(raw.Length);
            bool tag = false;
            // Drops everything from '<' to the next '>' as well as all line breaks; e.g.
            // "<b>ace</b>\n" becomes "ACE". An unclosed '<' drops the rest of the string.
            foreach (char c in raw)
            {
                if (c == '<') tag = true;
                else if (tag) { if (c == '>') tag = false; }
                else if (c != '\n' && c != '\r') b.Append(c);
            }
            return _cleanNames[i] = b.ToString().Trim().ToUpperInvariant();
        }

        private bool Bind(float now)
        {
            // Once bound, the lookups are reused every frame; before that, a broken reader or a
            // pending retry delay returns false at once.
            if (_bound) return true;
            if (_broken || now < _nextBind) return false;
            Type hudT = ReflectionPath.FindType("LLScreen.ScreenGameHud");
            // Only a missing HUD type is retried, with the growing delay; every later lookup
            // failure below is final.
            if (hudT == null) { _nextBind = now + _retry; _retry = Math.Min(30f, _retry * 2f); return false; }
            _hudInstance = hudT.GetField("instance", S);
            _infos = hudT.GetField("playerInfos", I);
            _onlyP0 = hudT.GetField("onlyShowPlayerInfo0", I);
            // The slot type is the element type of the playerInfos array.
            Type infoT = _infos != null ? _infos.FieldType.GetElementType() : null;
            _shownPlayer = infoT != null ? infoT.GetField("shownPlayer", I) : null;
            _lbName = infoT != null ? infoT.GetField("lbName", I) : null;
            Type peT = ReflectionPath.FindType("GameplayEntities.PlayerEntity");
            // shownPlayer's type holds the PlayerEntity in an obfuscated field; prefer the
            // known name, else the only field of that type.
            _playerEntity = _shownPlayer != null && peT != null
                            ? FieldOfType(_shownPlayer.FieldType, peT, "JCCIAMJEODH") : null;
            _playerData = peT != null ? Find(peT, "playerData", I) : null;
            _character = peT != null ? Find(peT, "character", I) : null;
            Type dataT = _playerData != null ? _playerData.FieldType : null;
            _hp = dataT != null ? Find(dataT, "hp", I) : null;
            _energy = dataT != null ? Find(dataT, "energy", I) : null;
            _stocks = dataT != null ? Find(dataT, "stocks", I) : null;
            _points = dataT != null ? Find(dataT, "points", I) : null;
            _team = dataT != null ? Find(dataT, "team", I) : null;
            // The single long is found on the HP field's fixed-point type and is also used to read
            // the damage result.
            _raw = _hp != null ? RawField(_hp.FieldType) : null;
            // Game settings singleton (JOMBNFKIHIC.GIGAKBJGFDI): HP factor, max energy, points mode.
            Type cfgT = ReflectionPath.FindType("JOMBNFKIHIC");
            _settings = cfgT != null ? cfgT.GetField("GIGAKBJGFDI", S) : null;
            _hpFactor = cfgT != null ? cfgT.GetField("BKKMIBGLAEC", I) : null;
            _energyMax = cfgT != null ? cfgT.GetField("IKGAIFLLLAG", I) : null;
            _pointsMode = cfgT != null ? cfgT.GetMethod("JFNLOKKDCEB", I, null,
                                            Type.EmptyTypes, null) : null;
            // Score: the game-mode singleton's GetScore(player, out int, out int).
            Type gmT = ReflectionPath.FindType("NCMFHODLNAJ");
            _mode = gmT != null ? gmT.GetField("GIGAKBJGFDI", S) : null;
            // Matched by exact signature: the entity plus two by-ref ints.
            _score = gmT != null && peT != null ? gmT.GetMethod("BPDKCCGOHPO", I, null,
                        new Type[] { peT, typeof(int).MakeByRefType(), typeof(int).MakeByRefType() }, null) : null;
            // The score method is an instance method, so it is dropped when the object to call it
            // on cannot be found.
            if (_mode == null) _score = null;
            // Ball damage for the power-meter preview (BallHandler singleton).
            Type bhT = ReflectionPath.FindType("LLHandlers.BallHandler");
            _ballHandler = bhT != null ? bhT.GetField("instance", S) : null;
            _getBall = bhT != null ? bhT.GetMethod("GetBall", I, null, new Type[] { typeof(int) }, null) : null;
            _noBalls = bhT != null ? bhT.GetMethod("NoBallsActivelyInMatch", I, null, Type.EmptyTypes, null) : null;
            Type hitT = ReflectionPath.FindType("GameplayEntities.GetHitBallEntity");
            // Looked up with the team field's type as its only parameter, matching the value Read
            // passes.
            _getDamage = hitT != null && _team != null ? hitT.GetMethod("GetDamage", I, null,
                            new Type[] { _team.FieldType }, null) : null;
            Type worldT = ReflectionPath.FindType("World");
            _worldState = worldT != null ? worldT.GetField("state", S) : null;
            // Checks in dependency order and reports the first missing piece. _onlyP0, _lbName,
            // _points, _pointsMode, _mode and _score are optional and never disable the cards.
            string broken = _hudInstance == null ? "ScreenGameHud.instance"
                : _infos == null ? "ScreenGameHud.playerInfos"
                : _shownPlayer == null ? "GameHudPlayerInfo.shownPlayer"
                : _playerEntity == null ? "Player -> PlayerEntity"
                : _playerData == null || _hp == null || _energy == null || _stocks == null || _team == null ? "PlayerData fields"
                : _character == null ? "PlayerEntity.character"
                : _raw == null ? "fixed-point raw value"
                : _settings == null || _hpFactor == null || _energyMax == null ? "game settings (HP factor / max energy)"
                : _ballHandler == null || _getBall == null || _noBalls == null || _getDamage == null || _worldState == null ? "ball damage"
                : null;
            if (broken != null)
            {
                _broken = true;
                _log.LogWarning("Player cards: couldn't find " + broken + " in this game version; cards disabled.");
                return false;
            }
            // Without the score method, Read falls back to the player-data fields.
            if (_score == null)
                _log.LogInfo("Player cards: game-mode score lookup not found, using stocks/points fields directly.");
            _bound = true;
            _log.LogInfo("Player cards linked to the game's player data.");
            return true;
        }

        private static FieldInfo Find(Type t, string name, BindingFlags flags)
        {
            // Walks the base types with DeclaredOnly because GetField does not return private
            // fields inherited from base classes.
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, flags | BindingFlags.DeclaredOnly);
                if (f != null) return f;
            }
            return null;
        }

        /// <summary>A field in owner assignable to fieldType: prefer the named one, else the only match.</summary>
        private static FieldInfo FieldOfType(Type owner, Type fieldType, string preferred)
        {
            // The preferred name wins only if its type fits; otherwise a single assignable field
            // is accepted, and two or more make the result null.
            FieldInfo named = owner.GetField(preferred, I);
            if (named != null && fieldType.IsAssignableFrom(named.FieldType)) return named;
            FieldInfo only = null;
            foreach (FieldInfo f in owner.GetFields(I))
            {
                if (!fieldType.IsAssignableFrom(f.FieldType)) continue;
                if (only != null) return null;
                only = f;
            }
            return only;
        }

        /// <summary>FixedPointInt's single long backing field.</summary>
        private static FieldInfo RawField(Type fixedType)
        {
            FieldInfo result = null;
            foreach (FieldInfo f in fixedType.GetFields(I))
            {
                // Exactly one long field is required; none, or more than one, gives null, which
                // Bind reports as missing.
                if (f.FieldType != typeof(long)) continue;
                if (result != null) return null;   // ambiguous
                result = f;
            }
            return result;
        }
    }
}
