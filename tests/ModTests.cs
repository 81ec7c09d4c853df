/*
 * Checks that loading the mod the way the host does creates its modules, with settings read from
 * the save file, and that unloading removes its hooks. It also checks that map data places the
 * sample entities and that dash input drives the hair colour. Each test builds a fresh Game, which
 * unloads earlier mods and clears input first.
 */
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteMod;
using Celeste.Mod.CelesteMod.Entities;
using Celeste.Mod.CelesteMod.Triggers;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using TeldaLin;
using Xunit;

namespace CelesteMod.Tests;

public class ModTests
{
    [Fact]
    public void LoaderCreatesTheModulesWithTheirSettingsAndUnloadRemovesTheirHooks()
    {
        Game game = new("DisplayName: Zed\nScale: 2\n");

        // Both sides are sorted by name, so the order in which the loader creates modules does not
        // matter.
        Assert.Equal(new[] { typeof(CelesteModModule), typeof(GreenHairMod), typeof(TeldaLinModule) }.OrderBy(t => t.Name),
            Everest.Modules.Select(m => m.GetType()).OrderBy(t => t.Name));
        Assert.Equal("Zed", CelesteModModule.Settings.DisplayName);
        Assert.Equal(2f, CelesteModModule.Settings.Scale);

        // After unloading, a frame with X no longer recolours the hair and a newly loaded level
        // gets no name tag, so both hooks are gone.
        Everest.Loader.UnloadMods();
        game.Player.Hair.Color = Color.White;
        game.Frames(1, Keys.X);
        Assert.Equal(Color.White, game.Player.Hair.Color);
        Level next = new();
        next.LoadLevel(Game.Offset, Game.Room, true);
        Assert.Empty(next.Entities.OfType<PlayerNameTagEntity>());
    }

    [Fact]
    public void RoomFromMapDataHoldsTheSampleEntitiesAtTheirPositions()
    {
        Game game = new();

        SampleEntity entity = Assert.Single(game.Level.Entities.OfType<SampleEntity>());
        // Map position plus the room offset gives (100, 112) + (320, 180) = (420, 292), and the
        // 16x16 hitbox is centred on that point.
        Assert.Equal(new Vector2(420f, 292f), entity.Position);
        Assert.Contains("sprite objects/CelesteMod/sampleEntity/idle00 at (420, 292) #FFFFFFFF", game.Render());
        Assert.Equal(new Rectangle(412, 284, 16, 16), entity.Collider.Bounds);
        SampleActor actor = Assert.Single(game.Level.Entities.OfType<SampleActor>());
        Assert.Equal(new Vector2(460f, 300f), actor.Position);
        // The solid and the trigger take their size from Width and Height, with the top-left
        // corner at map position plus offset.
        Assert.Equal(new Rectangle(320, 300, 320, 16), Assert.Single(game.Level.Entities.OfType<SampleSolid>()).Collider.Bounds);
        Assert.Equal(new Rectangle(520, 260, 32, 40), Assert.Single(game.Level.Entities.OfType<SampleTrigger>()).Collider.Bounds);
    }

    [Fact]
    public void HairIsPurpleAndLimeGreenWhileDashAttacking()
    {
        Game game = new();

        game.Frames(1);
        Assert.Equal(Color.Purple, game.Player.Hair.Color);
        // One plain frame gives purple, and a frame holding X turns the hair lime green.
        game.Frames(1, Keys.X);
        Assert.Equal(Color.LimeGreen, game.Player.Hair.Color);
    }
}
