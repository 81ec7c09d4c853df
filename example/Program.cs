// The start: does Everest's and the game's part and no more. The current folder is the game's
// folder (Saves/, IDDisplay/avatar.gif). It loads the mod, builds one room from map data, then
// plays the steps given on its command line:
//   KEYS or KEYS*FRAMES  Keys (or gamepad Buttons) names joined by '+', or '-' for none, held for
//                        FRAMES frames (default 1)
//   paste:TEXT           TEXT on the clipboard, then the mod options menu is built and its name
//                        item confirmed
// After each step it prints the player's hair colour, light and speed; at the end, the draw calls
// of one rendered frame.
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

Everest.PathGame = Directory.GetCurrentDirectory();
Everest.Loader.LoadMod(typeof(CelesteModModule).Assembly, AppContext.BaseDirectory);

Level level = new();
Engine.Scene = level;
level.LoadLevel(new Vector2(320f, 180f), new List<EntityData>
{
    new() { Name = "player", Position = new Vector2(40f, 120f) },
    new() { Name = "CelesteMod/SampleEntity", Position = new Vector2(100f, 112f) },
    new() { Name = "CelesteMod/SampleActor", Position = new Vector2(140f, 120f) },
    new() { Name = "CelesteMod/SampleSolid", Position = new Vector2(0f, 120f), Width = 320, Height = 16 },
    new() { Name = "CelesteMod/SampleTrigger", Position = new Vector2(200f, 80f), Width = 32, Height = 40 },
}, isFromLoader: true);
Player player = level.Tracker.GetEntity<Player>();

foreach (string step in args)
{
    if (step.StartsWith("paste:"))
    {
        TextInput.SetClipboardText(step["paste:".Length..]);
        TextMenu menu = new();
        Everest.Modules.ForEach(module => module.CreateModMenuSection(menu, true));
        menu.Items.First(item => item.Selectable).ConfirmPressed();
        Draw.Recorded.Clear();
        menu.Render(new Vector2(100f, 100f));
        Draw.Recorded.ForEach(line => Console.WriteLine($"  menu: {line}"));
    }
    else
    {
        string[] parts = step.Split('*');
        Keyboard.Held.Clear();
        GamePad.Held.Clear();
        foreach (string name in parts[0].Split('+').Where(name => name != "-"))
        {
            if (Enum.TryParse(name, out Keys key))
                Keyboard.Held.Add(key);
            else
                GamePad.Held.Add(Enum.Parse<Buttons>(name));
        }
        for (int frame = parts.Length > 1 ? int.Parse(parts[1]) : 1; frame > 0; frame--)
            level.Update();
    }
    Console.WriteLine(FormattableString.Invariant(
        $"after {step}: hair {player.Hair.Color}, light radius {player.Light.StartRadius:0.##} alpha {player.Light.Alpha:0.##}, speed {player.Speed}"));
}

Draw.Recorded.Clear();
level.Render();
Console.WriteLine("drawn:");
Draw.Recorded.ForEach(line => Console.WriteLine($"  {line}"));
