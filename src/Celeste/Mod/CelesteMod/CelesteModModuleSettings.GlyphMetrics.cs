/*
 * Computes the horizontal advance, draw scale and centering offset for single glyphs drawn with a
 * pixel font. Tab, non-breaking space and the Unicode fixed-width spaces get widths derived from
 * reference characters, while the plain space is widened by SpaceWidthScale. GetPosition centers
 * each glyph's drawn width inside the advance that Measure reports.
 */
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod;

internal static class IDDisplayGlyphMetrics {
    private const float UnderlineWidthScale = 1f;
    /// <summary>
    /// Applied to the font's own space width both when measuring and, through GetScale, when
    /// drawing a space.
    /// </summary>
    private const float SpaceWidthScale = 2.6666667f;
    private const int TabSize = 8;

    public static bool IsLayoutOnly(string glyph)
        => glyph == "\t" ||
           glyph == "\u00A0" ||
           glyph == "\u2000" ||
           glyph == "\u2001" ||
           glyph == "\u2002" ||
           glyph == "\u2003" ||
           glyph == "\u2004" ||
           glyph == "\u2005" ||
           glyph == "\u2006" ||
           glyph == "\u2007" ||
           glyph == "\u2008" ||
           glyph == "\u2009" ||
           glyph == "\u200A" ||
           glyph == "\u202F" ||
           glyph == "\u205F" ||
           glyph == "\u3000";

    /// <summary>
    /// Fixed-width spaces are sized as fractions of the width of "一", which serves as the em
    /// reference. If it measures 60, U+2004 gets 20 and U+200A gets 6. A tab counts as eight
    /// widened spaces.
    /// </summary>
    public static float Measure(PixelFontSize font, string glyph, Vector2 scale) {
        if (glyph == "\t")
            return font.Measure(" ").X * scale.X * SpaceWidthScale * TabSize;
        if (glyph == "\u00A0")
            return font.Measure(" ").X * scale.X * SpaceWidthScale;
        if (glyph == "\u2001" || glyph == "\u2003" || glyph == "\u3000")
            return font.Measure("一").X * scale.X;
        if (glyph == "\u2000" || glyph == "\u2002")
            return font.Measure("一").X * 0.5f * scale.X;
        if (glyph == "\u2004")
            return font.Measure("一").X / 3f * scale.X;
        if (glyph == "\u2005")
            return font.Measure("一").X * 0.25f * scale.X;
        if (glyph == "\u2006")
            return font.Measure("一").X / 6f * scale.X;
        if (glyph == "\u2007")
            return font.Measure("0").X * scale.X;
        if (glyph == "\u2008")
            return font.Measure(".").X * scale.X;
        if (glyph == "\u2009" || glyph == "\u202F")
            return font.Measure("一").X / 5f * scale.X;
        if (glyph == "\u200A")
            return font.Measure("一").X / 10f * scale.X;
        if (glyph == "\u205F")
            return font.Measure("一").X * (2f / 9f) * scale.X;

        return font.Measure(glyph).X * scale.X * GetWidthScale(glyph);
    }

    public static Vector2 GetScale(Vector2 scale, string glyph)
        => new(scale.X * GetWidthScale(glyph), scale.Y);

    /// <summary>
    /// Shifts the draw position right by half the gap between the advance and the drawn width. For
    /// a plain space both include the same scale, so the shift is zero.
    /// </summary>
    public static Vector2 GetPosition(PixelFontSize font, string glyph, Vector2 position, Vector2 scale) {
        float glyphWidth = font.Measure(glyph).X * GetScale(scale, glyph).X;
        float budgetedWidth = Measure(font, glyph, scale);
        return position + new Vector2((budgetedWidth - glyphWidth) * 0.5f, 0f);
    }

    private static float GetWidthScale(string glyph) => glyph switch {
        "_" => UnderlineWidthScale,
        " " => SpaceWidthScale,
        _ => 1f
    };
}
