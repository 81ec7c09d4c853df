// Stand-in for the host: the parts of the Monocle engine that the mod calls. Entity lists, colliders
// and font measuring are computed for real; drawing is recorded, not rasterised (see Draw.Recorded).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Monocle
{
    public static class Engine
    {
        /// <summary>
        /// Fixed at one 60th of a second here; Monocle's DeltaTime comes from the frame's elapsed
        /// time scaled by Engine.TimeRate.
        /// </summary>
        public static float DeltaTime => 1f / 60f;
        public static Scene Scene { get; set; }
        public static GraphicsDeviceManager Graphics { get; } = new();
    }

    public class BitTag
    {
        private static int count;
        /// <summary>
        /// Monocle's BitTag takes a name and throws past 32 tags; this one has neither, and because
        /// C# masks an int shift count to five bits, a 33rd tag would get value 1 again.
        /// </summary>
        public readonly int Value = 1 << count++;
        public static implicit operator int(BitTag tag) => tag.Value;
    }

    public class Component
    {
        public Entity Entity { get; internal set; }
        public virtual void Render() { }
    }

    public class Entity
    {
        private readonly List<Component> components = new();
        private Collider collider;

        public Entity() { }
        public Entity(Vector2 position) => Position = position;

        public Vector2 Position;
        public int Tag;
        public int Depth;
        public Scene Scene { get; internal set; }

        public Collider Collider
        {
            get => collider;
            set
            {
                collider = value;
                if (value != null)
                    value.Entity = this;
            }
        }

        public Vector2 Center => collider == null ? Position : Position + collider.Center;

        public void Add(Component component)
        {
            component.Entity = this;
            components.Add(component);
        }

        public T SceneAs<T>() where T : Scene => Scene as T;

        public void RemoveSelf() => Scene?.Remove(this);

        /// <summary>
        /// Monocle's Entity.Update updates the entity's active components; this stub's does
        /// nothing, so components here only render.
        /// </summary>
        public virtual void Update() { }

        public virtual void Render()
        {
            foreach (Component component in components)
                component.Render();
        }
    }

    public abstract class Collider
    {
        public Entity Entity { get; internal set; }
        public Vector2 Position;
        public float Width;
        public float Height;

        public Vector2 Center => Position + new Vector2(Width, Height) / 2f;

        public Rectangle Bounds => new(
            (int)(Entity.Position.X + Position.X), (int)(Entity.Position.Y + Position.Y), (int)Width, (int)Height);
    }

    public class Hitbox : Collider
    {
        public Hitbox(float width, float height, float x = 0f, float y = 0f)
        {
            Width = width;
            Height = height;
            Position = new Vector2(x, y);
        }
    }

    public class Scene
    {
        private readonly List<Entity> entities = new();
        private readonly List<Entity> toAdd = new();
        private readonly List<Entity> toRemove = new();

        public Scene() => Tracker = new Tracker(this);

        public Tracker Tracker { get; }
        public float TimeActive { get; private set; }
        public IEnumerable<Entity> Entities => entities;

        // As in the engine, adds and removals wait for the next UpdateLists, between frames.
        public void Add(Entity entity) => toAdd.Add(entity);
        public void Remove(Entity entity) => toRemove.Add(entity);

        public void UpdateLists()
        {
            foreach (Entity entity in toAdd.Where(e => !entities.Contains(e)))
            {
                entities.Add(entity);
                entity.Scene = this;
            }
            foreach (Entity entity in toRemove.Where(entities.Remove))
                entity.Scene = null;
            toAdd.Clear();
            toRemove.Clear();
        }

        public void Update()
        {
            TimeActive += Engine.DeltaTime;
            UpdateLists();
            foreach (Entity entity in entities.ToArray())
                entity.Update();
        }

        public void Render()
        {
            foreach (Entity entity in entities.OrderByDescending(e => e.Depth))
                entity.Render();
        }
    }

    public class Tracker
    {
        private readonly Scene scene;
        internal Tracker(Scene scene) => this.scene = scene;
        /// <summary>
        /// Monocle's tracker keeps lists only for types marked Tracked and does not serve others;
        /// this stub scans the scene's entities for the first of type T, whatever T is.
        /// </summary>
        public T GetEntity<T>() where T : Entity => scene.Entities.OfType<T>().FirstOrDefault();
    }

    public class VirtualTexture : IDisposable
    {
        /// <summary>
        /// Monocle fills a new texture of this size with color; this stub keeps only the size, so
        /// Texture_Safe stays null until something sets it.
        /// </summary>
        internal VirtualTexture(string name, int width, int height, Color color)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
        public Texture2D Texture_Safe { get; set; }

        public void Dispose() => Texture_Safe?.Dispose();
    }

    public class MTexture
    {
        public MTexture(VirtualTexture texture) => Texture = texture;

        public VirtualTexture Texture { get; }
        public int Width => Texture.Width;
        public int Height => Texture.Height;

        // Recorded by its size and its first pixel, which tell the frames of an animation apart.
        public void DrawJustified(Vector2 position, Vector2 justify, Color color, float scale)
        {
            Vector2 size = new(Width, Height);
            Draw.Recorded.Add($"texture {Width}x{Height} {Texture.Texture_Safe?.Pixels?[0]} at {position - justify * size * scale} scale {Vector2.One * scale} {color}");
        }
    }

    public class PixelFont
    {
        private readonly PixelFontSize size;

        public PixelFont(PixelFontSize size) => this.size = size;

        // The stand-in builds one size a face.
        public PixelFontSize Get(float size) => this.size;
    }

    public class PixelFontSize
    {
        public PixelFontSize(string face, int lineHeight, Dictionary<int, int> characters)
        {
            Face = face;
            LineHeight = lineHeight;
            Characters = characters;
        }

        public string Face { get; }
        public int LineHeight { get; }
        // Each character's advance, in pixels.
        public Dictionary<int, int> Characters { get; }

        public Vector2 Measure(string text)
        {
            string[] lines = text.Split('\n');
            float width = lines.Max(line => line.Sum(c => Characters.TryGetValue(c, out int advance) ? advance : 0));
            return new Vector2(width, lines.Length * LineHeight);
        }

        public void Draw(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color)
            => Monocle.Draw.Recorded.Add($"text \"{text}\" [{Face}] at {position - justify * Measure(text) * scale} scale {scale} {color}");

        public void DrawOutline(string text, Vector2 position, Vector2 justify, Vector2 scale, Color color, float stroke, Color strokeColor)
            => Monocle.Draw.Recorded.Add($"text \"{text}\" [{Face}] outlined {Vector2.One * stroke} {strokeColor} at {position - justify * Measure(text) * scale} scale {scale} {color}");
    }

    public static class Draw
    {
        // The "screen": one readable line a draw call, in the order drawn.
        public static readonly List<string> Recorded = new();

        public static void Line(Vector2 start, Vector2 end, Color color, float thickness)
            => Recorded.Add($"line to {end} thickness {Vector2.One * thickness} at {start} {color}");

        public static void Rect(Rectangle rect, Color color)
            => Recorded.Add($"rect {rect.Width}x{rect.Height} at {new Vector2(rect.X, rect.Y)} {color}");

        public static void HollowRect(float x, float y, float width, float height, Color color)
            => Recorded.Add($"hollow rect {width}x{height} at {new Vector2(x, y)} {color}");

        public static void HollowRect(Rectangle rect, Color color)
            => HollowRect(rect.X, rect.Y, rect.Width, rect.Height, color);
    }

    public static class Calc
    {
        public static float ToRad(float degrees) => degrees * MathF.PI / 180f;
    }

    public class ParticleType
    {
        public enum FadeModes { Late }

        public Color Color;
        public float Size;
        public float SizeRange;
        public float SpeedMin;
        public float SpeedMax;
        public float LifeMin;
        public float LifeMax;
        public float DirectionRange;
        public FadeModes FadeMode;
    }

    public class ParticleSystem
    {
        // What was emitted, in order; the stand-in does not move or draw the particles.
        public readonly List<(ParticleType Type, int Amount, Vector2 Position)> Emitted = new();

        /// <summary>
        /// positionRange is ignored here; Monocle scatters each emitted particle at random within
        /// that range around position.
        /// </summary>
        public void Emit(ParticleType type, int amount, Vector2 position, Vector2 positionRange)
            => Emitted.Add((type, amount, position));
    }

    // Reads a mod's Graphics/Sprites.xml; like the game's, it throws for an id that it does not define.
    public class SpriteBank
    {
        private readonly XElement sprites;

        public SpriteBank(string xmlPath) => sprites = XDocument.Load(xmlPath).Root;

        public Sprite Create(string id)
        {
            XElement sprite = sprites.Element(id) ?? throw new Exception($"Missing sprite '{id}' in the sprite bank.");
            string start = (string)sprite.Attribute("start");
            XElement animation = sprite.Elements().First(a => (string)a.Attribute("id") == start);
            return new Sprite($"{sprite.Attribute("path")?.Value}{animation.Attribute("path")?.Value}00");
        }
    }

    public class Sprite : Component
    {
        private readonly string frame;

        public Sprite(string frame) => this.frame = frame;

        public override void Render() => Draw.Recorded.Add($"sprite {frame} at {Entity.Position} {Color.White}");
    }
}
