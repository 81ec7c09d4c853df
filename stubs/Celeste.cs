// Stand-in for the host: the parts of the game (Celeste) that the mod calls, plus the host's part
// that the example needs (building a room from map data, the player's plain physics, the menu).
using System.Collections.Generic;
using System.Linq;
using Celeste.Mod;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Monocle;

namespace Celeste
{
    public static class Tags
    {
        public static readonly BitTag Global = new();
    }

    public static class TagsExt
    {
        public static readonly BitTag SubHUD = new();
    }

    public class EntityData
    {
        public string Name;
        public Vector2 Position;
        public int Width;
        public int Height;
    }

    public class Actor : Entity
    {
        public Actor(Vector2 position) : base(position) { }
    }

    public class Solid : Entity
    {
        public Solid(Vector2 position, float width, float height, bool safe) : base(position)
            => Collider = new Hitbox(width, height);
    }

    public class Trigger : Entity
    {
        public Trigger(EntityData data, Vector2 offset) : base(data.Position + offset)
            => Collider = new Hitbox(data.Width, data.Height);
    }

    public class PlayerHair
    {
        public Color Color = new(172, 50, 50);
    }

    public class VertexLight
    {
        public float StartRadius = 24f;
        public float EndRadius = 24f;
        public float Alpha = 1f;
    }

    public class Player : Actor
    {
        public enum IntroTypes { Respawn }

        public PlayerHair Hair = new();
        public VertexLight Light = new();
        public Vector2 Speed;
        public bool Dead;
        public bool DashAttacking;

        public Player(Vector2 position) : base(position) => Collider = new Hitbox(8f, 11f, -4f, -11f);

        // Every call runs through the hooks added to On.Celeste.Player.Update, as MonoMod's do.
        public override void Update() => On.Celeste.Player.RunUpdate(this);

        // Plain physics: held arrow keys set the speed, X held makes the player dash-attack.
        internal void OrigUpdate()
        {
            base.Update();
            KeyboardState keys = Keyboard.GetState();
            Vector2 direction = new(Axis(keys, Keys.Left, Keys.Right), Axis(keys, Keys.Up, Keys.Down));
            if (direction.X != 0f || direction.Y != 0f)
                Speed = direction * 90f;
            DashAttacking = keys.IsKeyDown(Keys.X);
        }

        private static float Axis(KeyboardState keys, Keys negative, Keys positive)
            => (keys.IsKeyDown(positive) ? 1f : 0f) - (keys.IsKeyDown(negative) ? 1f : 0f);
    }

    public class Level : Scene
    {
        public ParticleSystem Particles { get; } = new();

        // The camera's top-left corner, in world pixels.
        public Vector2 CameraPosition;

        // The HUD is 1920x1080 over a 320x180 view: six screen pixels a world pixel.
        public Vector2 WorldToScreen(Vector2 position) => (position - CameraPosition) * 6f;

        // Builds a room from its map data at the room's offset: "player", then the entities that a
        // mod registered by name; a name that nothing registered is skipped, as the game does.
        public void LoadLevel(Vector2 offset, IEnumerable<EntityData> entities, bool isFromLoader)
        {
            CameraPosition = offset;
            foreach (EntityData data in entities)
            {
                if (data.Name == "player")
                    Add(new Player(data.Position + offset));
                else if (Everest.CustomEntities.TryGetValue(data.Name, out var create))
                    Add(create(data, offset));
            }
            Everest.Events.Level.LoadLevel(this, Player.IntroTypes.Respawn, isFromLoader);
            UpdateLists();
        }
    }

    public static class GFX
    {
        public static SpriteBank SpriteBank;
    }

    public static class Audio
    {
        public static void Play(string path) => Logger.Log("Audio", $"play {path}");
        public static void Play(string path, Vector2 position) => Logger.Log("Audio", $"play {path} at {position}");
    }

    public static class SFX
    {
        public const string ui_main_button_select = "event:/ui/main/button_select";
    }

    // The faces are built in code: printable ASCII at a fixed advance, and a few CJK characters in
    // the CJK face. A face missing from Faces is one the game could not load: Get gives null.
    public static class Fonts
    {
        public static readonly Dictionary<string, PixelFont> Faces = new()
        {
            ["Noto Sans CJK SC Medium"] = new PixelFont(Build("Noto Sans CJK SC Medium", 32, 80, "一二三中文名字")),
        };

        internal static readonly PixelFontSize Renogare = Build("Renogare", 30, 70, "");

        public static PixelFont Get(string face) => Faces.TryGetValue(face, out PixelFont font) ? font : null;

        private static PixelFontSize Build(string face, int advance, int lineHeight, string wide)
        {
            Dictionary<int, int> characters = Enumerable.Range(32, 95).ToDictionary(c => c, c => c == ' ' ? advance / 2 : advance);
            foreach (char c in wide)
                characters[c] = advance * 2;
            return new PixelFontSize(face, lineHeight, characters);
        }
    }

    public static class ActiveFont
    {
        public static int LineHeight => Fonts.Renogare.LineHeight;

        public static Vector2 Measure(string text) => Fonts.Renogare.Measure(text);

        public static void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color)
            => Fonts.Renogare.Draw(text, position, justify, scale, color);

        public static void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor)
            => Fonts.Renogare.DrawOutline(text, position, justify, scale, color, stroke, strokeColor);
    }

    public class TextMenu
    {
        public readonly List<Item> Items = new();
        public float Alpha = 1f;
        public Color HighlightColor = Color.Yellow;

        public TextMenu Add(Item item)
        {
            item.Container = this;
            Items.Add(item);
            return this;
        }

        // Items stack downward from position; the first selectable one is highlighted.
        public void Render(Vector2 position)
        {
            Item selected = Items.FirstOrDefault(item => item.Selectable);
            foreach (Item item in Items)
            {
                float height = item.Height();
                item.Render(position + new Vector2(0f, height / 2f), item == selected);
                position.Y += height;
            }
        }

        public abstract class Item
        {
            public TextMenu Container;
            public bool Selectable;
            public bool Disabled;

            public abstract float LeftWidth();
            public abstract float Height();
            public abstract void ConfirmPressed();
            public abstract void Render(Vector2 position, bool highlighted);
        }
    }
}
