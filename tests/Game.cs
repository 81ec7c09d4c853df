using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Celeste;
using Celeste.Mod;
using Celeste.Mod.CelesteMod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;
using Xunit;

// The host's state (hooks, the current scene, the input devices) is global, as in the game.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CelesteMod.Tests;

// Loads the mod as the host does, in a new game folder, and builds one room from map data.
internal sealed class Game
{
    public static readonly Vector2 Offset = new(320f, 180f);

    public static readonly List<EntityData> Room = new()
    {
        new() { Name = "player", Position = new Vector2(40f, 120f) },
        new() { Name = "CelesteMod/SampleEntity", Position = new Vector2(100f, 112f) },
        new() { Name = "CelesteMod/SampleActor", Position = new Vector2(140f, 120f) },
        new() { Name = "CelesteMod/SampleSolid", Position = new Vector2(0f, 120f), Width = 320, Height = 16 },
        new() { Name = "CelesteMod/SampleTrigger", Position = new Vector2(200f, 80f), Width = 32, Height = 40 },
    };

    public readonly string Folder = Directory.CreateTempSubdirectory("celeste").FullName;
    public readonly Level Level = new();

    public Game(string settings = null, byte[] avatar = null)
    {
        Everest.Loader.UnloadMods();
        Keyboard.Held.Clear();
        GamePad.Held.Clear();
        Logger.Lines.Clear();
        Everest.PathGame = Folder;
        if (settings != null)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath));
            File.WriteAllText(SettingsPath, settings);
        }
        if (avatar != null)
        {
            Directory.CreateDirectory(Path.Combine(Folder, "IDDisplay"));
            File.WriteAllBytes(Path.Combine(Folder, "IDDisplay", "avatar.gif"), avatar);
        }
        Everest.Loader.LoadMod(typeof(CelesteModModule).Assembly, AppContext.BaseDirectory);
        Engine.Scene = Level;
        Level.LoadLevel(Offset, Room, true);
    }

    public string SettingsPath => Path.Combine(Folder, "Saves", "modsettings-CelesteMod.celeste");
    public Player Player => Level.Tracker.GetEntity<Player>();

    public void Frames(int count, params Keys[] keys)
    {
        Keyboard.Held.Clear();
        Keyboard.Held.UnionWith(keys);
        for (int i = 0; i < count; i++)
            Level.Update();
    }

    public List<string> Render()
    {
        Draw.Recorded.Clear();
        Level.Render();
        return Draw.Recorded.ToList();
    }

    // A GIF of 2x2 frames over a four-colour table (red, blue, white, black), each frame given as
    // its delay in hundredths of a second and its four colour indices. A clear code before each
    // index keeps the LZW codes three bits wide.
    public static byte[] Gif(params (int Delay, byte[] Pixels)[] frames)
    {
        List<byte> gif = new() { (byte)'G', (byte)'I', (byte)'F', (byte)'8', (byte)'9', (byte)'a', 2, 0, 2, 0, 0x81, 0, 0 };
        gif.AddRange(new byte[] { 255, 0, 0, 0, 0, 255, 255, 255, 255, 0, 0, 0 });
        foreach (var (delay, pixels) in frames)
        {
            gif.AddRange(new byte[] { 0x21, 0xF9, 4, 0, (byte)delay, 0, 0, 0 });
            gif.AddRange(new byte[] { 0x2C, 0, 0, 0, 0, 2, 0, 2, 0, 0 });
            long bits = 0;
            int count = 0;
            foreach (byte index in pixels)
            {
                bits |= (4L | (long)index << 3) << count;
                count += 6;
            }
            bits |= 5L << count;
            byte[] data = BitConverter.GetBytes(bits)[..((count + 3 + 7) / 8)];
            gif.AddRange(new byte[] { 2, (byte)data.Length });
            gif.AddRange(data);
            gif.Add(0);
        }
        gif.Add(0x3B);
        return gif.ToArray();
    }
}
