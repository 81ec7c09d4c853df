/*
 * Draws a name tag and an optional avatar above the tracked player on the sub-HUD layer. Update
 * refreshes the player reference each frame, advances a wrapped gradient phase when dynamic
 * gradient colours are on, and ticks the avatar. Render reads the settings, loads the avatar and
 * decides what to show, turns player world positions into screen positions, then calls
 * DrawNameAndAvatar. Names are split on newlines and into text elements, drawn with the
 * IDDisplayFont font at size 64 when it loads, or with ActiveFont otherwise. Each glyph is
 * outlined or thickened by repeated offset draws, and coloured by a gradient or a single parsed
 * hex colour.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Xna.Framework;
using Monocle;

namespace Celeste.Mod.CelesteMod;

public class PlayerNameTagEntity : Entity
{
    /// <summary>
    /// Holds the drawable text elements of one line and their summed scaled advance, so DrawName
    /// can measure every line before laying any of them out.
    /// </summary>
    private sealed class NameLine
    {
        public float Width { get; set; }
        public List<string> Glyphs { get; } = new();
    }

    private Player player;
    /// <summary>
    /// Kept in [0, 1) by Update; GetGradientColor adds it to shift every stop cyclically along the
    /// gradient.
    /// </summary>
    private float gradientPhase;

    public PlayerNameTagEntity()
    {
        // SubHUD places drawing on the HUD layer, which is why Render converts world positions to
        // screen positions.
        Tag = Tags.Global | TagsExt.SubHUD;
    }

    public override void Update()
    {
        base.Update();
        // Queried again every frame, so a new Player instance is picked up; null when the scene
        // has no player, which makes Render draw nothing.
        player = Scene?.Tracker.GetEntity<Player>();
        if (CelesteModModule.Settings.UseGradient && CelesteModModule.Settings.DynamicColor)
        {
            // The speed is clamped, so a zero or negative setting still moves at 0.05. At speed
            // 0.5 and about 0.0167 s per frame the phase grows by about 0.0083; subtracting the
            // floor wraps 1.02 back to 0.02.
            float speed = Math.Clamp(CelesteModModule.Settings.DynamicColorSpeed, 0.05f, 2f);
            gradientPhase += Engine.DeltaTime * speed;
            gradientPhase -= (float)Math.Floor(gradientPhase);
        }

        IDDisplayAvatar.Update(Engine.DeltaTime);
    }

    public override void Render()
    {
        base.Render();
        // Render depends on the player reference that Update stored, and draws nothing outside a
        // level or while the player is missing or dead.
        if (Scene is not Level level || player == null || player.Dead)
        {
            return;
        }

        var settings = CelesteModModule.Settings;
        string name = CelesteModModuleSettings.NormalizeName(settings.DisplayName);
        bool wantsAvatar = settings.ShowName && settings.ShowAvatar;
        bool avatarOnly = wantsAvatar && settings.AvatarOnly;
        // Avatar-only mode hides the name only when an avatar is actually wanted.
        bool showName = settings.ShowName && !string.IsNullOrWhiteSpace(name) && !avatarOnly;
        MTexture avatar = wantsAvatar ? IDDisplayAvatar.EnsureLoaded() : null;
        // When the avatar cannot be loaded, the avatar options are switched off and saved, so
        // later frames stop asking for it. The name is then recomputed without avatar-only
        // suppression, so the tag falls back to plain text.
        if (wantsAvatar && avatar == null)
        {
            settings.ShowAvatar = false;
            settings.AvatarOnly = false;
            settings.SaveExternalSettings();
            showName = settings.ShowName && !string.IsNullOrWhiteSpace(name);
        }
        if (!showName && avatar == null)
        {
            return;
        }

        var baseWorldPosition = player.Position;
        // Y is subtracted because screen Y grows downward, so a positive offset raises the tag.
        // The name and the avatar use separate offsets.
        baseWorldPosition.Y -= settings.VerticalOffset;
        var baseScreenPosition = level.WorldToScreen(baseWorldPosition);
        var avatarWorldPosition = player.Position;
        avatarWorldPosition.Y -= settings.AvatarVerticalOffset;
        var avatarScreenPosition = level.WorldToScreen(avatarWorldPosition);

        var scale = Vector2.One * settings.Scale;
        var textColor = ParseColor(settings.TextColor, Color.White);
        var outlineColor = ParseColor(settings.OutlineColor, Color.Black);

        DrawNameAndAvatar(name, baseScreenPosition, avatarScreenPosition, scale, settings, textColor, outlineColor, showName, avatar);
    }

    private void DrawNameAndAvatar(string name, Vector2 textPosition, Vector2 avatarPosition, Vector2 scale, CelesteModModuleSettings settings, Color textColor, Color outlineColor, bool showName, MTexture avatar)
    {
        float nameWidth = showName ? MeasureNameWidth(name, scale) : 0f;
        float avatarScale = Math.Clamp(settings.AvatarScale, 0.1f, 4f);
        // Fit the avatar's longest edge to 64 pixels before applying the avatar scale.
        float avatarDrawScale = avatar == null ? 0f : (avatarScale * 64f) / Math.Max(1, Math.Max(avatar.Width, avatar.Height));
        // Example: a 128x64 avatar at AvatarScale 1 gets a draw scale of 64/128 = 0.5 and a drawn
        // width of 64.
        float avatarWidth = avatar == null ? 0f : avatar.Width * avatarDrawScale;
        bool hasName = nameWidth > 0f;
        bool hasAvatar = avatar != null;

        if (hasAvatar)
        {
            // With a name, the avatar sits 4 pixels outside the name's left or right edge, centred
            // on its own width. Without a name it is centred on the text X. It is bottom-centre
            // justified at the avatar Y.
            bool avatarLeft = CelesteModModuleSettings.NormalizeAvatarSide(settings.AvatarSide) == "left";
            float nameLeft = textPosition.X - nameWidth * 0.5f;
            float nameRight = textPosition.X + nameWidth * 0.5f;
            float avatarX = hasName
                ? (avatarLeft
                    ? nameLeft - 4f - avatarWidth * 0.5f
                    : nameRight + 4f + avatarWidth * 0.5f)
                : textPosition.X;
            avatar.DrawJustified(new Vector2(avatarX, avatarPosition.Y), new Vector2(0.5f, 1f), Color.White, avatarDrawScale);
        }

        if (showName)
        {
            DrawName(name, textPosition, scale, settings, textColor, outlineColor);
        }
    }

    /// <summary>
    /// Returns the width of the widest line. It skips text elements the font lacks, just as
    /// DrawName does, so the avatar lines up with the text that is actually drawn. Without the font
    /// it measures whole lines with ActiveFont.
    /// </summary>
    private static float MeasureNameWidth(string name, Vector2 scale)
    {
        var font = IDDisplayFont.EnsureLoaded()?.Get(64f);
        if (font == null)
        {
            float fallbackWidth = 0f;
            foreach (string fallbackLine in name.Split('\n'))
            {
                fallbackWidth = Math.Max(fallbackWidth, ActiveFont.Measure(fallbackLine).X * scale.X);
            }
            return fallbackWidth;
        }

        float width = 0f;
        foreach (string line in name.Split('\n'))
        {
            float lineWidth = 0f;
            int[] clusters = StringInfo.ParseCombiningCharacters(line);
            for (int i = 0; i < clusters.Length; i++)
            {
                int start = clusters[i];
                int nextStart = i + 1 < clusters.Length ? clusters[i + 1] : line.Length;
                string glyph = line.Substring(start, nextStart - start);
                // An element with any character missing from the font is dropped from the width
                // rather than replaced.
                if (HasAllGlyphs(font, glyph))
                {
                    lineWidth += IDDisplayGlyphMetrics.Measure(font, glyph, scale);
                }
            }
            width = Math.Max(width, lineWidth);
        }
        return width;
    }

    private void DrawName(string name, Vector2 position, Vector2 scale, CelesteModModuleSettings settings, Color textColor, Color outlineColor)
    {
        var font = IDDisplayFont.EnsureLoaded()?.Get(64f);
        if (font == null)
        {
            DrawNameWithActiveFont(name, position, scale, settings, textColor, outlineColor);
            return;
        }

        var lines = new List<NameLine>();
        bool hasRenderableText = false;
        foreach (string lineText in name.Split('\n'))
        {
            var line = new NameLine();
            int[] clusters = StringInfo.ParseCombiningCharacters(lineText);
            for (int i = 0; i < clusters.Length; i++)
            {
                int start = clusters[i];
                int nextStart = i + 1 < clusters.Length ? clusters[i + 1] : lineText.Length;
                string glyph = lineText.Substring(start, nextStart - start);
                if (!HasAllGlyphs(font, glyph))
                {
                    continue;
                }

                line.Glyphs.Add(glyph);
                line.Width += IDDisplayGlyphMetrics.Measure(font, glyph, scale);
                hasRenderableText = true;
            }
            lines.Add(line);
        }

        // If no element on any line is drawable, nothing is drawn at all; there is no fallback to
        // ActiveFont here.
        if (!hasRenderableText)
        {
            return;
        }

        float totalWidth = 0f;
        foreach (var line in lines)
        {
            totalWidth = Math.Max(totalWidth, line.Width);
        }

        float glyphLineHeight = font.LineHeight * scale.Y;
        // The last line sits at position.Y and earlier lines stack above it. With 3 lines and a
        // line height of 50, the first line is at Y - 100.
        float firstLineY = position.Y - glyphLineHeight * (lines.Count - 1);
        float gradientLeft = position.X - totalWidth * 0.5f;
        bool leftAlign = CelesteModModuleSettings.NormalizeAlignment(settings.Alignment) == "left";

        for (int lineIndex = 0; lineIndex < lines.Count; lineIndex++)
        {
            var line = lines[lineIndex];
            // Left alignment starts every line at the left edge of the widest line; otherwise each
            // line is centred on its own width.
            float cursor = leftAlign ? gradientLeft : position.X - line.Width * 0.5f;
            float lineProgress = lines.Count <= 1 ? 0.5f : lineIndex / (float)(lines.Count - 1);
            foreach (string glyph in line.Glyphs)
            {
                float advance = IDDisplayGlyphMetrics.Measure(font, glyph, scale);
                float centerX = cursor + advance * 0.5f;
                float horizontalProgress = totalWidth <= 0f ? 0.5f : Math.Clamp((centerX - gradientLeft) / totalWidth, 0f, 1f);
                // One line uses only horizontal progress. With several lines, horizontal and
                // vertical progress are averaged, so colour runs diagonally. Example: with 2
                // lines, a glyph centred in the second line gets (0.5 + 1) / 2 = 0.75.
                float gradientProgress = lines.Count <= 1 ? horizontalProgress : (horizontalProgress + lineProgress) * 0.5f;
                // Layout-only elements still advance the cursor but are never drawn.
                if (IDDisplayGlyphMetrics.IsLayoutOnly(glyph))
                {
                    cursor += advance;
                    continue;
                }

                var glyphColor = settings.UseGradient
                    ? GetGradientColor(settings.GradientColors, settings.GradientColorCount, gradientProgress, settings.DynamicColor ? gradientPhase : 0f, textColor)
                    : textColor;
                var glyphPosition = IDDisplayGlyphMetrics.GetPosition(font, glyph, new Vector2(cursor, firstLineY + lineIndex * glyphLineHeight), scale);
                var glyphScale = IDDisplayGlyphMetrics.GetScale(scale, glyph);
                DrawGlyph(font, glyph, glyphPosition, glyphScale, settings, glyphColor, outlineColor);
                cursor += advance;
            }
        }
    }

    /// <summary>
    /// Always centres each line, with no alignment or gradient support. Empty lines are not drawn
    /// but still take up a row, so the lines below keep their spacing.
    /// </summary>
    private static void DrawNameWithActiveFont(string name, Vector2 position, Vector2 scale, CelesteModModuleSettings settings, Color textColor, Color outlineColor)
    {
        string fallbackName = CelesteModModuleSettings.NormalizeName(name);
        string[] lines = fallbackName.Split('\n');
        float[] lineWidths = new float[lines.Length];
        float fallbackTotalWidth = 0f;
        for (int i = 0; i < lines.Length; i++)
        {
            lineWidths[i] = ActiveFont.Measure(lines[i]).X * scale.X;
            fallbackTotalWidth = Math.Max(fallbackTotalWidth, lineWidths[i]);
        }

        float fallbackLineHeight = ActiveFont.LineHeight * scale.Y;
        float fallbackFirstLineY = position.Y - fallbackLineHeight * (lines.Length - 1);
        for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
        {
            if (lines[lineIndex].Length == 0)
            {
                continue;
            }

            Vector2 linePosition = new(position.X - lineWidths[lineIndex] * 0.5f, fallbackFirstLineY + lineIndex * fallbackLineHeight);
            DrawGlyphWithActiveFont(lines[lineIndex], linePosition, scale, settings, textColor, outlineColor);
        }
    }

    /// <summary>
    /// Layout-only elements pass even when the font has no entry for them. CR and LF always fail,
    /// so stray line breaks are never drawn as glyphs.
    /// </summary>
    private static bool HasAllGlyphs(PixelFontSize font, string glyph)
    {
        if (IDDisplayGlyphMetrics.IsLayoutOnly(glyph))
        {
            return true;
        }

        foreach (char character in glyph)
        {
            if ((character == '\r' || character == '\n') || !font.Characters.ContainsKey(character))
            {
                return false;
            }
        }
        return true;
    }

    private static void DrawGlyph(PixelFontSize font, string glyph, Vector2 position, Vector2 scale, CelesteModModuleSettings settings, Color textColor, Color outlineColor)
    {
        // The outline width is 4 times the horizontal scale. A non-positive scale skips outlining
        // and uses the thickness path instead.
        float outlineWidth = scale.X * 4f;
        if (settings.UseOutline && outlineWidth > 0f)
        {
            font.DrawOutline(glyph, position, new Vector2(0f, 1f), scale, textColor, outlineWidth, outlineColor);
        }
        else
        {
            DrawThickGlyph(font, glyph, position, scale, textColor, settings.TextThickness);
        }
    }

    private static void DrawThickGlyph(PixelFontSize font, string glyph, Vector2 position, Vector2 scale, Color textColor, int thickness)
    {
        // The thickness is limited to 0–3; 0 means a single plain draw.
        thickness = Math.Clamp(thickness, 0, 3);
        if (thickness <= 0)
        {
            font.Draw(glyph, position, new Vector2(0f, 1f), scale, textColor);
            return;
        }

        // Each offset step is at least 0.5 pixels, so small or negative scales still spread the
        // copies apart.
        float xBias = Math.Max(Math.Abs(scale.X), 0.5f);
        float yBias = Math.Max(Math.Abs(scale.Y), 0.5f);
        for (int offsetY = -thickness; offsetY <= thickness; offsetY++)
        {
            for (int offsetX = -thickness; offsetX <= thickness; offsetX++)
            {
                // Only offsets inside a disc of radius thickness are drawn. Thickness 1 gives 4
                // extra copies, and thickness 2 gives 12.
                if ((offsetX == 0 && offsetY == 0) || offsetX * offsetX + offsetY * offsetY > thickness * thickness)
                {
                    continue;
                }
                font.Draw(glyph, position + new Vector2(offsetX * xBias, offsetY * yBias), new Vector2(0f, 1f), scale, textColor);
            }
        }
        // The unshifted glyph is drawn last, on top of the offset copies.
        font.Draw(glyph, position, new Vector2(0f, 1f), scale, textColor);
    }

    private static void DrawGlyphWithActiveFont(string glyph, Vector2 position, Vector2 scale, CelesteModModuleSettings settings, Color textColor, Color outlineColor)
    {
        if (settings.UseOutline && scale.X * 4f > 0f)
        {
            ActiveFont.DrawOutline(glyph, position, new Vector2(0f, 1f), scale, textColor, scale.X * 4f, outlineColor);
        }
        else
        {
            DrawThickGlyphWithActiveFont(glyph, position, scale, textColor, settings.TextThickness);
        }
    }

    /// <summary>
    /// Mirrors DrawThickGlyph, drawing through ActiveFont instead of a pixel font size.
    /// </summary>
    private static void DrawThickGlyphWithActiveFont(string glyph, Vector2 position, Vector2 scale, Color textColor, int thickness)
    {
        thickness = Math.Clamp(thickness, 0, 3);
        if (thickness <= 0)
        {
            ActiveFont.Draw(glyph, position, new Vector2(0f, 1f), scale, textColor);
            return;
        }

        float xBias = Math.Max(Math.Abs(scale.X), 0.5f);
        float yBias = Math.Max(Math.Abs(scale.Y), 0.5f);
        for (int offsetY = -thickness; offsetY <= thickness; offsetY++)
        {
            for (int offsetX = -thickness; offsetX <= thickness; offsetX++)
            {
                if ((offsetX == 0 && offsetY == 0) || offsetX * offsetX + offsetY * offsetY > thickness * thickness)
                {
                    continue;
                }
                ActiveFont.Draw(glyph, position + new Vector2(offsetX * xBias, offsetY * yBias), new Vector2(0f, 1f), scale, textColor);
            }
        }
        ActiveFont.Draw(glyph, position, new Vector2(0f, 1f), scale, textColor);
    }

    private static Color GetGradientColor(IReadOnlyList<string> gradientColors, int colorCount, float progress, float phase, Color fallback)
    {
        if (gradientColors == null || gradientColors.Count == 0)
        {
            return fallback;
        }

        // At least 2 keeps the blend between two stops, and capping at the list size keeps
        // indices in range; a list of exactly one colour gives 1, which draws that colour.
        colorCount = Math.Min(Math.Max(colorCount, 2), Math.Min(10, gradientColors.Count));
        progress = Math.Clamp(progress, 0f, 1f);
        float scaled = progress * (colorCount - 1);
        scaled += phase * colorCount;
        // Example: with 3 stops, progress 0.5 and phase 0.25, scaled is 1 + 0.75 = 1.75, blending
        // 75% from stop 1 toward stop 2. With phase 0.5 it reaches 2.5, so stop 2 blends into stop
        // 0 through the wrap.
        scaled %= colorCount;
        if (scaled < 0f)
        {
            scaled += colorCount;
        }

        int index = (int)Math.Floor(scaled);
        int nextIndex = (index + 1) % colorCount;
        float blend = scaled - index;

        Color first = ParseColor(gradientColors[index], fallback);
        // The second stop falls back to the first, so an unparsable neighbour holds the first
        // colour instead of blending toward the fallback.
        Color second = ParseColor(gradientColors[nextIndex], first);
        return Color.Lerp(first, second, blend);
    }

    /// <summary>
    /// Accepts RRGGBB or RRGGBBAA hex with an optional leading '#'. Any other length or any non-hex
    /// text returns the fallback. For example, "#FF8000" gives (255, 128, 0).
    /// </summary>
    private static Color ParseColor(string value, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return fallback;
        }

        string hex = value.Trim();
        if (hex.StartsWith("#"))
        {
            hex = hex.Substring(1);
        }

        if (hex.Length != 6 && hex.Length != 8)
        {
            return fallback;
        }
        if (!uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint packedColor))
        {
            return fallback;
        }

        if (hex.Length == 6)
        {
            // The three-component constructor leaves the colour fully opaque.
            return new Color((byte)(packedColor >> 16), (byte)(packedColor >> 8), (byte)packedColor);
        }
        // In the eight-digit form, the last byte is alpha.
        return new Color((byte)(packedColor >> 24), (byte)(packedColor >> 16), (byte)(packedColor >> 8), (byte)packedColor);
    }
}
