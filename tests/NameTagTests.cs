/*
 * Drives the name tag through settings text and the recorded draw calls. The tests check glyph
 * placement, font fallback, colours, outline, alignment, gradients, the GIF avatar and the menu
 * option. Most tests build a Game from a settings string, run a frame so the tag updates, and
 * compare the text or texture lines that Render records. The font table is shared by every test,
 * so the fallback test puts the removed face back.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteMod;
using Microsoft.Xna.Framework;
using Monocle;
using Xunit;

namespace CelesteMod.Tests;

// The player stands at screen (240, 720); the tag's last line sits on y 624, 16 world pixels higher.
public class NameTagTests
{
    /// <summary>
    /// This is the font and black 2-pixel outline that each glyph carries when the custom face is
    /// loaded and the outline is on.
    /// </summary>
    private const string Cjk = "[Noto Sans CJK SC Medium] outlined (2, 2) #000000FF";

    /// <summary>
    /// Keeps only the text draw calls and drops sprites, lines and textures.
    /// </summary>
    private static List<string> Text(Game game) => game.Render().Where(line => line.StartsWith("text \"")).ToList();

    /// <summary>
    /// Runs the given frames before rendering, so the tag has updated before it is drawn.
    /// </summary>
    private static List<string> Text(string settings, int frames = 1)
    {
        Game game = new(settings);
        game.Frames(frames);
        return Text(game);
    }

    [Fact]
    public void NameIsDrawnAboveThePlayerInTheCustomFontElseInActiveFont()
    {
        // The escaped \n in the YAML string splits the name into the lines Ann and 一二.
        Game game = new("DisplayName: \"Ann\\n一二\"\n");
        game.Frames(1);

        Assert.Equal(new[]
        {
            $"text \"A\" {Cjk} at (216, 544) scale (0.5, 0.5) #FFFFFFFF",
            $"text \"n\" {Cjk} at (232, 544) scale (0.5, 0.5) #FFFFFFFF",
            $"text \"n\" {Cjk} at (248, 544) scale (0.5, 0.5) #FFFFFFFF",
            $"text \"一\" {Cjk} at (208, 584) scale (0.5, 0.5) #FFFFFFFF",
            $"text \"二\" {Cjk} at (240, 584) scale (0.5, 0.5) #FFFFFFFF",
        }, Text(game));

        PixelFont face = Fonts.Faces["Noto Sans CJK SC Medium"];
        // Without the face, the tag falls back to Renogare and draws each line as one string.
        Fonts.Faces.Remove("Noto Sans CJK SC Medium");
        try
        {
            Assert.Equal(new[]
            {
                "text \"Ann\" [Renogare] outlined (2, 2) #000000FF at (217.5, 554) scale (0.5, 0.5) #FFFFFFFF",
                "text \"一二\" [Renogare] outlined (2, 2) #000000FF at (240, 589) scale (0.5, 0.5) #FFFFFFFF",
            }, Text(game));
        }
        finally
        {
            // The face goes back even if an assertion fails, because later tests rely on it.
            Fonts.Faces["Noto Sans CJK SC Medium"] = face;
        }

        // Loading with the last argument false adds no tag, unlike the true load in Game.
        Level transition = new();
        transition.LoadLevel(Game.Offset, Game.Room, false);
        Assert.Empty(transition.Entities.OfType<PlayerNameTagEntity>());
    }

    [Fact]
    public void NothingIsDrawnWithShowNameOffABlankNameOrADeadPlayer()
    {
        // Each case hides the tag on its own: ShowName off, a name of only spaces and a line
        // break, or a dead player.
        Assert.Empty(Text("ShowName: false\n"));
        Assert.Empty(Text("DisplayName: \"  \\n \"\n"));
        Game game = new();
        game.Frames(1);
        game.Player.Dead = true;
        Assert.Empty(Text(game));
    }

    [Fact]
    public void ColoursReadAsRgbOrRrggbbaaAndBadValuesFallBackToWhiteAndBlack()
    {
        // A leading # is accepted and six digits get full alpha. Eight digits are read as
        // RRGGBBAA, so 11223344 keeps alpha 44.
        string line = Text("DisplayName: A\nTextColor: '#00FF00'\nOutlineColor: 11223344\n").Single();
        Assert.Equal("text \"A\" [Noto Sans CJK SC Medium] outlined (2, 2) #11223344 at (232, 584) scale (0.5, 0.5) #00FF00FF", line);
        // Non-hex digits and a five-digit value both fail, and the colours fall back to white text
        // and a black outline.
        line = Text("DisplayName: A\nTextColor: 00GG00\nOutlineColor: 12345\n").Single();
        Assert.Equal("text \"A\" [Noto Sans CJK SC Medium] outlined (2, 2) #000000FF at (232, 584) scale (0.5, 0.5) #FFFFFFFF", line);
    }

    [Fact]
    public void WithoutOutlineTheThicknessStampsEachGlyphAroundItsCentre()
    {
        // At thickness 1 the glyph is stamped half a pixel up, left, right and down, then drawn
        // unshifted last so it sits on top. The outline part is gone from the font description.
        Assert.Equal(new[]
        {
            "text \"A\" [Noto Sans CJK SC Medium] at (232, 583.5) scale (0.5, 0.5) #FFFFFFFF",
            "text \"A\" [Noto Sans CJK SC Medium] at (231.5, 584) scale (0.5, 0.5) #FFFFFFFF",
            "text \"A\" [Noto Sans CJK SC Medium] at (232.5, 584) scale (0.5, 0.5) #FFFFFFFF",
            "text \"A\" [Noto Sans CJK SC Medium] at (232, 584.5) scale (0.5, 0.5) #FFFFFFFF",
            "text \"A\" [Noto Sans CJK SC Medium] at (232, 584) scale (0.5, 0.5) #FFFFFFFF",
        }, Text("DisplayName: A\nUseOutline: false\nTextThickness: 1\n"));
    }

    [Fact]
    public void LeftAlignmentStartsEveryLineAtTheWidestLinesLeftEdge()
    {
        // The leading space and upper case still select left alignment. Both lines start at 208,
        // the left edge of the wider CJK line.
        List<string> lines = Text("DisplayName: \"Ann\\n一二\"\nAlignment: ' LEFT'\n");
        Assert.StartsWith($"text \"A\" {Cjk} at (208, 544)", lines[0]);
        Assert.StartsWith($"text \"一\" {Cjk} at (208, 584)", lines[3]);
    }

    [Fact]
    public void GradientBlendsAlongTheNameDrawsOneColourAndMovesWithDynamicColor()
    {
        // The last nine characters of each line are its colour, written as #RRGGBBAA.
        string[] Colours(string settings, int frames)
            => Text($"DisplayName: AB\nUseGradient: true\n{settings}", frames).Select(line => line[^9..]).ToArray();

        // The two stops are sampled at a quarter and at three quarters of the name. BF is about
        // 0.75 of FF, so A is three parts red to one part blue and B the reverse.
        Assert.Equal(new[] { "#BF0040FF", "#4000BFFF" }, Colours("GradientColors: [FF0000, 0000FF]\n", 1));
        // A single stop paints every glyph in that colour.
        Assert.Equal(new[] { "#00FF00FF", "#00FF00FF" }, Colours("GradientColors: ['00FF00']\n", 1));
        // Half a second at speed 0.5 moves the ramp by half a stop; B wraps from blue back to red.
        Assert.Equal(new[] { "#4000BFFF", "#4000BFFF" }, Colours("GradientColors: [FF0000, 0000FF]\nDynamicColor: true\n", 30));
    }

    [Fact]
    public void AvatarIsDrawnBesideTheNameAndAnimatesByItsFrameDelays()
    {
        // Red has no delay, so it holds for the default 0.1 s; blue holds 0.05 s.
        Game game = new("DisplayName: Ann\nShowAvatar: true\nAvatarSide: ' Left'\nAvatarScale: 0.5\n",
            Game.Gif((0, new byte[] { 0, 0, 0, 0 }), (5, new byte[] { 1, 1, 1, 1 })));
        game.Frames(1);
        // Picks the single texture line, which is the avatar's current frame.
        string Avatar() => game.Render().Single(line => line.StartsWith("texture"));

        // The name spans x 216 to 264; the 32-pixel avatar ends 4 pixels left of it.
        Assert.Equal("texture 2x2 #FF0000FF at (180, 592) scale (16, 16) #FFFFFFFF", Avatar());
        // The avatar is drawn beside the three name glyphs, not instead of them.
        Assert.Equal(3, Text(game).Count);
        // At 60 frames a second, frame 6 is 0.1 s and still red. By frame 8 blue shows, and by
        // frame 11, past 0.15 s, the loop is back on red.
        game.Frames(5);
        Assert.StartsWith("texture 2x2 #FF0000FF", Avatar());
        game.Frames(2);
        Assert.StartsWith("texture 2x2 #0000FFFF", Avatar());
        game.Frames(3);
        Assert.StartsWith("texture 2x2 #FF0000FF", Avatar());

        // AvatarOnly leaves no name text. At the default scale the 2x2 white frame is 64 pixels
        // wide, from 208 to 272, centred on x 240.
        game = new("ShowAvatar: true\nAvatarOnly: true\n", Game.Gif((0, new byte[] { 2, 2, 2, 2 })));
        game.Frames(1);
        Assert.Equal(new[] { "texture 2x2 #FFFFFFFF at (208, 560) scale (32, 32) #FFFFFFFF" }, game.Render().Skip(1));
    }

    [Fact]
    public void AMissingOrBrokenAvatarIsLoggedTheNameIsDrawnAndTheAvatarSwitchedOff()
    {
        byte[] gif = Game.Gif((0, new byte[] { 0, 0, 0, 0 }));
        // The four failures are: no file, a PNG signature, a GIF cut inside its first frame's
        // image data at 47 bytes, and a GIF with only a header, colour table and trailer.
        var cases = new (byte[] Gif, string Error)[]
        {
            (null, "avatar.gif"),
            (Encoding.ASCII.GetBytes("\x89PNG\r\n not a gif"), "The file is not a GIF image."),
            (gif[..47], "The GIF ended unexpectedly."),
            (Game.Gif(), "The GIF contains no image frames."),
        };
        foreach (var (bytes, error) in cases)
        {
            Game game = new("ShowAvatar: true\nAvatarOnly: true\n", bytes);
            game.Frames(1);
            List<string> drawn = game.Render();

            // Each failure is logged and no texture is drawn, though AvatarOnly was set the name
            // is drawn, and both avatar switches are saved as false.
            Assert.Contains(Logger.Lines, line => line.Contains(error));
            Assert.DoesNotContain(drawn, line => line.StartsWith("texture"));
            Assert.Contains(drawn, line => line.StartsWith("text \""));
            string saved = File.ReadAllText(game.SettingsPath);
            Assert.Contains("ShowAvatar: false", saved);
            Assert.Contains("AvatarOnly: false", saved);
        }
    }

    [Fact]
    public void NameOptionShowsTheNameAndTakesANewOneFromTheClipboard()
    {
        Game game = new("DisplayName: Ann\n");
        TextMenu menu = new();
        // Every loaded module adds its section, and the only item that results is the name option.
        Everest.Modules.ForEach(module => module.CreateModMenuSection(menu, false));
        IDDisplayTextOption option = Assert.IsType<IDDisplayTextOption>(Assert.Single(menu.Items));

        Draw.Recorded.Clear();
        menu.Render(new Vector2(0f, 0f));
        // The label is drawn in Renogare at the menu position and the name in the custom face to
        // its right, both in yellow.
        Assert.Equal("text \"Display Name: \" [Renogare] outlined (2, 2) #000000FF at (0, 0) scale (1, 1) #FFFF00FF", Draw.Recorded[0]);
        Assert.Equal("text \"A\" [Noto Sans CJK SC Medium] outlined (2, 2) #000000FF at (390, -5) scale (1, 1) #FFFF00FF", Draw.Recorded[1]);

        // Confirm reads the clipboard and saves the name to the settings file. It ignores text
        // that is only whitespace and line breaks, and it turns CRLF and lone CR into \n.
        TextInput.SetClipboardText("Bob");
        option.ConfirmPressed();
        Assert.Equal("Bob", CelesteModModule.Settings.DisplayName);
        Assert.Contains("DisplayName: Bob", File.ReadAllText(game.SettingsPath));
        TextInput.SetClipboardText(" \r\n");
        option.ConfirmPressed();
        Assert.Equal("Bob", CelesteModModule.Settings.DisplayName);
        TextInput.SetClipboardText("Al\r\nCy\rDi");
        option.ConfirmPressed();
        Assert.Equal("Al\nCy\nDi", CelesteModModule.Settings.DisplayName);
    }
}
