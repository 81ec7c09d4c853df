using Monocle;

namespace Celeste.Mod.CelesteMod;

internal static class IDDisplayFont {
    // The face that covers Chinese; the game's Fonts loads it once.
    private const string FaceName = "Noto Sans CJK SC Medium";

    /// <summary>
    /// Null when the face is not there, so callers fall back to ActiveFont.
    /// </summary>
    public static PixelFont? EnsureLoaded()
        => Fonts.Get(FaceName);
}
