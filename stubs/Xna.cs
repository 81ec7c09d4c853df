// Stand-in for the host: the parts of FNA (Microsoft.Xna.Framework) that the mod calls.
// Maths is computed for real; the input devices are set by the host (the example, the tests).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Xna.Framework
{
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static Vector2 One => new(1f, 1f);
        public static Vector2 UnitY => new(0f, 1f);

        public static float Distance(Vector2 a, Vector2 b) => (a - b).Length();
        public float Length() => MathF.Sqrt(X * X + Y * Y);

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
        public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
        public static Vector2 operator *(Vector2 v, float s) => new(v.X * s, v.Y * s);
        public static Vector2 operator *(float s, Vector2 v) => v * s;
        public static Vector2 operator /(Vector2 v, float s) => new(v.X / s, v.Y / s);

        /// <summary>
        /// FNA prints a Vector2 as {X:1 Y:2}, unrounded and in the current culture; this stub
        /// prints (1, 2) with at most two decimals, in the invariant culture.
        /// </summary>
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", X, Y);
    }

    public struct Rectangle
    {
        public int X;
        public int Y;
        public int Width;
        public int Height;

        public Rectangle(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }
    }

    public struct Color
    {
        public byte R;
        public byte G;
        public byte B;
        public byte A;

        public Color(int r, int g, int b) : this(r, g, b, 255) { }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)Math.Clamp(r, 0, 255);
            G = (byte)Math.Clamp(g, 0, 255);
            B = (byte)Math.Clamp(b, 0, 255);
            A = (byte)Math.Clamp(a, 0, 255);
        }

        public static Color White => new(255, 255, 255);
        public static Color Black => new(0, 0, 0);
        public static Color Red => new(255, 0, 0);
        public static Color Yellow => new(255, 255, 0);
        public static Color Cyan => new(0, 255, 255);
        public static Color LimeGreen => new(50, 205, 50);
        public static Color Purple => new(128, 0, 128);
        public static Color DarkSlateGray => new(47, 79, 79);

        public static Color Lerp(Color a, Color b, float amount) => new(
            (int)MathF.Round(MathHelper.Lerp(a.R, b.R, amount)),
            (int)MathF.Round(MathHelper.Lerp(a.G, b.G, amount)),
            (int)MathF.Round(MathHelper.Lerp(a.B, b.B, amount)),
            (int)MathF.Round(MathHelper.Lerp(a.A, b.A, amount)));

        // Colours are premultiplied, so scaling fades every channel, alpha included.
        public static Color operator *(Color c, float s) => new((int)(c.R * s), (int)(c.G * s), (int)(c.B * s), (int)(c.A * s));

        /// <summary>
        /// FNA prints {R:255 G:255 B:255 A:255}; this stub prints hex digits in RGBA order, so
        /// Color.White shows as #FFFFFFFF.
        /// </summary>
        public override string ToString() => $"#{R:X2}{G:X2}{B:X2}{A:X2}";
    }

    public static class MathHelper
    {
        public static float Lerp(float a, float b, float amount) => a + (b - a) * amount;
    }

    public enum PlayerIndex { One }

    public class GraphicsDeviceManager
    {
        public Graphics.GraphicsDevice GraphicsDevice { get; } = new();
    }
}

namespace Microsoft.Xna.Framework.Graphics
{
    public class GraphicsDevice { }

    public class Texture2D : IDisposable
    {
        public Texture2D(GraphicsDevice device, int width, int height)
        {
            Width = width;
            Height = height;
        }

        public int Width { get; }
        public int Height { get; }
        public Color[] Pixels { get; private set; }

        /// <summary>
        /// FNA copies data into the texture; this stub keeps the caller's array itself, so later
        /// writes to that array change Pixels.
        /// </summary>
        public void SetData(Color[] data) => Pixels = data;

        public void Dispose() { }
    }
}

namespace Microsoft.Xna.Framework.Input
{
    /// <summary>
    /// Only a few of XNA's keys, numbered from zero rather than by key code.
    /// </summary>
    public enum Keys { Left, Right, Up, Down, X, Q, E, LeftControl }

    public enum Buttons { LeftShoulder, RightShoulder, LeftStick }

    // The stand-in keyboard: the host puts the keys held this frame in Held.
    public static class Keyboard
    {
        public static readonly HashSet<Keys> Held = new();
        public static KeyboardState GetState() => new(new HashSet<Keys>(Held));
    }

    public struct KeyboardState
    {
        private readonly HashSet<Keys> keys;
        internal KeyboardState(HashSet<Keys> keys) => this.keys = keys;
        public bool IsKeyDown(Keys key) => keys != null && keys.Contains(key);
    }

    // The stand-in gamepad: the host puts the buttons held this frame in Held.
    public static class GamePad
    {
        public static readonly HashSet<Buttons> Held = new();
        public static GamePadState GetState(PlayerIndex index) => new(new HashSet<Buttons>(Held));
    }

    public struct GamePadState
    {
        private readonly HashSet<Buttons> buttons;
        internal GamePadState(HashSet<Buttons> buttons) => this.buttons = buttons;
        public bool IsButtonDown(Buttons button) => buttons != null && buttons.Contains(button);
    }
}
