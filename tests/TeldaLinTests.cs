using System.Collections.Generic;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;
using static TeldaLin.Mechanics;

namespace CelesteMod.Tests;

public class TeldaLinTests
{
    private static int Count(string logLine) => Logger.Lines.Count(line => line == logLine);

    [Fact]
    public void SonarRingHighlightsEachTargetRedOnceItReachesIt()
    {
        Game game = new();
        // Beyond the ring's 220 pixels: its highlight goes with the ring, unlit.
        game.Level.Add(new Monocle.Entity(new Vector2(900f, 300f)) { Collider = new Monocle.Hitbox(8f, 8f) });
        game.Frames(1, Keys.Q);
        Assert.Equal(1, Count("[Solmedor] SONAR BASILDI"));
        Assert.Equal(1, Count("[Audio] play event:/game/general/assist_screenbottom at (360, 294.5)"));
        // SampleEntity, SampleSolid and the far one: SampleTrigger is left out by its name, SampleActor
        // has no hitbox.
        Assert.Equal(1, Count("[Solmedor] SONAR TARGET SAYISI: 3"));

        // The ring grows 260/60 pixels a frame; SampleEntity's centre is 60.05 pixels away.
        game.Frames(13);
        List<string> drawn = game.Render();
        Assert.Equal(72, drawn.Count(line => line.StartsWith("line to") && line.EndsWith("#00BDBDBD")));
        Assert.DoesNotContain(drawn, line => line.Contains("rect"));
        game.Frames(1);
        Assert.Equal(new[]
        {
            "rect 16x16 at (412, 284) #3E00003E",
            "hollow rect 18x18 at (411, 283) #FB0000FB",
            "hollow rect 16x16 at (412, 284) #FB0000FB",
        }, game.Render().Where(line => line.Contains("rect")));

        // Past 220 pixels the ring is gone. Each highlight goes 1.2 s after it lit up: SampleEntity's
        // at frame 15, SampleSolid's at frame 29.
        game.Frames(40);
        Assert.Empty(game.Level.Entities.OfType<SensePulseEffect>());
        game.Frames(40);
        Assert.Single(game.Level.Entities.OfType<EchoHighlight>());
        game.Frames(10);
        Assert.Empty(game.Level.Entities.OfType<EchoHighlight>());
    }

    [Fact]
    public void SonarPulsesOncePerPressAndAtMostOnceASecond()
    {
        Game game = new();
        game.Frames(30, Keys.Q);
        game.Frames(1);
        game.Frames(1, Keys.Q);
        Assert.Equal(1, Count("[Solmedor] SONAR BASILDI"));
        game.Frames(30);
        GamePad.Held.Add(Buttons.RightShoulder);
        game.Frames(1);
        Assert.Equal(2, Count("[Solmedor] SONAR BASILDI"));
    }

    [Fact]
    public void GlowGrowsWhileHeldFadesTwiceAsFastCoolsDownThenRests()
    {
        Game game = new();
        VertexLight light = game.Player.Light;
        game.Frames(150, Keys.E);
        Assert.Equal(48.0, light.StartRadius, 1);
        // One more frame of growth on release, then 37 of fading at 2/300 of the range a frame.
        game.Frames(38);
        Assert.Equal(36.3, light.StartRadius, 1);
        // Faded out at frame 227; at 5.5 s the cooldown's pulsing alpha is at its lowest.
        game.Frames(142);
        Assert.Equal(24f, light.StartRadius);
        Assert.Equal(0.8, light.Alpha, 2);
        game.Frames(60, Keys.E);
        Assert.Equal(24f, light.EndRadius);
        game.Frames(140);
        Assert.Equal(1f, light.Alpha);
        game.Frames(30, Keys.E);
        Assert.Equal(28.8, light.EndRadius, 1);
    }

    [Fact]
    public void GlowHeldPastFiveSecondsFadesAnyway()
    {
        Game game = new();
        GamePad.Held.Add(Buttons.LeftShoulder);
        game.Frames(330);
        Assert.Equal(62.4, game.Player.Light.StartRadius, 1);
    }

    [Fact]
    public void SuperSpeedSparksFor24SecondsThenRestoresTheSpeedItStartedWith()
    {
        Game game = new();
        game.Frames(1, Keys.Right, Keys.LeftControl);
        var emitted = game.Level.Particles.Emitted;
        Assert.Equal(1, Count("[Audio] play event:/game/general/diamond_touch"));
        Assert.Equal((Color.Yellow, 10, game.Player.Position), (emitted[0].Type.Color, emitted[0].Amount, emitted[0].Position));

        game.Frames(1, Keys.Left);
        game.Frames(58);
        Assert.InRange(emitted.Count(burst => burst.Amount == 5), 9, 11);
        game.Frames(1300);
        Assert.Equal(new Vector2(-90f, 0f), game.Player.Speed);
        game.Frames(100);
        Assert.Equal(new Vector2(90f, 0f), game.Player.Speed);
        int bursts = emitted.Count;
        game.Frames(10);
        Assert.Equal(bursts, emitted.Count);
    }

    [Fact]
    public void HoldingTheSpeedKeyDoesNotRestartIt()
    {
        Game game = new();
        game.Frames(1500, Keys.LeftControl);
        Assert.Equal(1, Count("[Audio] play event:/game/general/diamond_touch"));
        game.Frames(1);
        GamePad.Held.Add(Buttons.LeftStick);
        game.Frames(1);
        Assert.Equal(2, Count("[Audio] play event:/game/general/diamond_touch"));
    }
}
