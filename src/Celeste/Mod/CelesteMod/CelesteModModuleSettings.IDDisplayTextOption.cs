/*
 * A settings menu item that shows a label and a possibly multi-line name, replacing the name with
 * clipboard text when confirmed. When a custom font is available at size 64, the value is drawn
 * glyph by glyph with IDDisplayGlyphMetrics, and glyphs the font lacks are dropped. Otherwise each
 * line is drawn whole with ActiveFont. LeftWidth, Height and Render all split the normalized value
 * on newlines, so their line counts agree.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Monocle;
using Microsoft.Xna.Framework;

namespace Celeste.Mod.CelesteMod;

public sealed class IDDisplayTextOption : TextMenu.Item {
    private readonly string optionName;
    public string Value { get; private set; }
    public Action<string>? OnValueChange { get; set; }

    public IDDisplayTextOption(string name, string value) {
        this.Selectable = true;
        this.optionName = name;
        this.Value = CelesteModModuleSettings.NormalizeName(value ?? string.Empty);
    }

    /// <summary>
    /// Like the constructor, stores the value without raising OnValueChange; only ConfirmPressed
    /// raises it.
    /// </summary>
    public void SetValue(string value) {
        this.Value = CelesteModModuleSettings.NormalizeName(value ?? string.Empty);
    }

    /// <summary>
    /// Returns the width of the widest line, adding the label width to the first line only, since
    /// the label sits beside that line alone. With the custom font, line widths sum the same
    /// advances Render uses, so dropped glyphs add nothing.
    /// </summary>
    public override float LeftWidth() {
        PixelFontSize? customFont = IDDisplayFont.EnsureLoaded()?.Get(64f);
        if (customFont == null) {
            string[] nameLines = this.GetNameLines();
            float keyWidth = ActiveFont.Measure(this.optionName + ": ").X;
            float maxWidth = 0f;
            for (int i = 0; i < nameLines.Length; i++) {
                float nameWidth = ActiveFont.Measure(nameLines[i]).X;
                maxWidth = Math.Max(maxWidth, i == 0 ? keyWidth + nameWidth : nameWidth);
            }
            return maxWidth;
        }

        float supportedKeyWidth = ActiveFont.Measure(this.optionName + ": ").X;
        var lines = this.GetSupportedLines(customFont);
        float result = 0f;
        for (int i = 0; i < lines.Count; i++) {
            float lineWidth = MeasureSupportedLine(customFont, lines[i]);
            result = Math.Max(result, i == 0 ? supportedKeyWidth + lineWidth : lineWidth);
        }
        return result;
    }

    public override float Height() {
        string[] nameLines = this.GetNameLines();
        // Allows one ActiveFont line per value line and never less than one line.
        return Math.Max(ActiveFont.LineHeight, nameLines.Length * ActiveFont.LineHeight);
    }

    public override void ConfirmPressed() {
        Audio.Play(SFX.ui_main_button_select);
        // Blank clipboard text leaves the value unchanged and raises no event.
        string value = CelesteModModuleSettings.NormalizeName(TextInput.GetClipboardText());
        if (string.IsNullOrWhiteSpace(value))
            return;
        this.Value = value;
        this.OnValueChange?.Invoke(this.Value);
    }

    public override void Render(Vector2 position, bool highlighted) {
        float alpha = this.Container.Alpha;
        Color textColor = this.Disabled
            ? Color.DarkSlateGray
            : (highlighted ? this.Container.HighlightColor : Color.White) * alpha;
        // The outline fades faster than the text: at alpha 0.5 it is drawn at 0.125.
        Color strokeColor = Color.Black * (alpha * alpha * alpha);

        string key = this.optionName + ": ";
        string[] nameLines = this.GetNameLines();
        // Centers the block of lines on position.Y. With 3 lines and a LineHeight of 75, the first
        // row sits 75 above position.Y and the last row 75 below.
        float firstRowCenterY = position.Y - (nameLines.Length - 1) * ActiveFont.LineHeight / 2f;
        ActiveFont.DrawOutline(key, new Vector2(position.X, firstRowCenterY),
            Vector2.UnitY / 2f, Vector2.One, textColor, 2f, strokeColor);

        PixelFontSize? customFont = IDDisplayFont.EnsureLoaded()?.Get(64f);
        float keyWidth = ActiveFont.Measure(key).X;
        if (customFont == null) {
            for (int i = 0; i < nameLines.Length; i++) {
                ActiveFont.DrawOutline(nameLines[i],
                    new Vector2(position.X + keyWidth, firstRowCenterY + i * ActiveFont.LineHeight),
                    Vector2.UnitY / 2f, Vector2.One, textColor, 2f, strokeColor);
            }
            return;
        }

        var supportedLines = this.GetSupportedLines(customFont);
        for (int lineIndex = 0; lineIndex < supportedLines.Count; lineIndex++) {
            // Each line starts right after the label. The pen advances by
            // IDDisplayGlyphMetrics.Measure, and each glyph is drawn centered within that advance.
            Vector2 glyphPosition = position
                + new Vector2(keyWidth, firstRowCenterY - position.Y + lineIndex * ActiveFont.LineHeight);
            foreach (string glyph in supportedLines[lineIndex]) {
                Vector2 drawPosition = IDDisplayGlyphMetrics.GetPosition(
                    customFont, glyph, glyphPosition, Vector2.One);
                customFont.DrawOutline(glyph, drawPosition,
                    Vector2.UnitY / 2f, IDDisplayGlyphMetrics.GetScale(Vector2.One, glyph),
                    textColor, 2f, strokeColor);
                glyphPosition.X += IDDisplayGlyphMetrics.Measure(customFont, glyph, Vector2.One);
            }
        }
    }

    private string[] GetNameLines()
        => CelesteModModuleSettings.NormalizeName(this.Value).Split('\n');

    private static float MeasureSupportedLine(PixelFontSize font, IReadOnlyList<string> line) {
        float width = 0f;
        foreach (string glyph in line)
            width += IDDisplayGlyphMetrics.Measure(font, glyph, Vector2.One);
        return width;
    }

    /// <summary>
    /// Splits each line into text elements, such as a base character with its combining marks or a
    /// surrogate pair. An element is kept only if every char in it is in the font's character map,
    /// so a partly supported cluster is removed whole.
    /// </summary>
    private List<List<string>> GetSupportedLines(PixelFontSize font) {
        List<List<string>> result = new();
        foreach (string line in this.GetNameLines()) {
            List<string> supportedGlyphs = new();
            int[] textElements = StringInfo.ParseCombiningCharacters(line);
            for (int element = 0; element < textElements.Length; element++) {
                int start = textElements[element];
                int end = element + 1 < textElements.Length ? textElements[element + 1] : line.Length;
                string glyph = line[start..end];
                bool supported = true;
                foreach (char character in glyph) {
                    if (!font.Characters.ContainsKey(character)) {
                        supported = false;
                        break;
                    }
                }
                if (supported)
                    supportedGlyphs.Add(glyph);
            }
            result.Add(supportedGlyphs);
        }
        return result;
    }
}
