/*
 * Enumerations for HUD placement, layout density and the displayed value's kind.
 */
namespace NeonHud;

public enum HudAnchor { Bottom, Top }

public enum HudLayout { Compact, Full }

public enum ValueKind { Speed, Timer, Song }
