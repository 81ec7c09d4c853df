/*
 * Decodes a GIF file into a list of fully composited frames and plays them back by elapsed time.
 * Load reads the file and passes the bytes to Decoder, which walks the GIF block stream through
 * Reader and decompresses each image with Lzw. Decoder then paints each image onto a shared canvas
 * using the pending GraphicControl settings and snapshots the whole canvas into a Frame texture.
 * The returned animation owns those frames: Update advances frameIndex by each frame's delay,
 * CurrentTexture exposes the current texture, and Dispose releases them. Decoding throws on
 * malformed data or when the frame, canvas or total-pixel limits are exceeded, after disposing the
 * frames already built.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Monocle;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Celeste.Mod.CelesteMod;

internal sealed class IDDisplayGifAnimation : IDisposable {
    /// <summary>
    /// Each entry holds a full-canvas image, so playback only switches textures and never
    /// composites.
    /// </summary>
    private readonly List<Frame> frames;
    private int frameIndex;
    /// <summary>
    /// Seconds accumulated toward the current frame's delay; any remainder carries over into the
    /// next frame.
    /// </summary>
    private float frameTimer;

    private IDDisplayGifAnimation(List<Frame> frames) {
        this.frames = frames;
    }

    public MTexture CurrentTexture => this.frames[this.frameIndex].Texture;

    public static IDDisplayGifAnimation Load(string path) {
        byte[] data = File.ReadAllBytes(path);
        return new Decoder(data).Decode();
    }

    /// <summary>
    /// Advances by the given time and wraps from the last frame back to the first. An animation
    /// with a single frame never advances, and a negative delta counts as zero.
    /// </summary>
    public void Update(float deltaTime) {
        if (this.frames.Count <= 1)
            return;

        this.frameTimer += Math.Max(0f, deltaTime);
        // One call can skip several frames. With 0.1 s delays, a timer of 0.05 plus a delta of
        // 0.27 gives 0.32: three frames are advanced and 0.02 is left. Every delay is at least
        // 0.01 s, so the loop always ends.
        while (this.frameTimer >= this.frames[this.frameIndex].DelaySeconds) {
            this.frameTimer -= this.frames[this.frameIndex].DelaySeconds;
            this.frameIndex = (this.frameIndex + 1) % this.frames.Count;
        }
    }

    /// <summary>
    /// Disposes every frame texture and resets playback; the list is emptied, so the instance holds
    /// no frames afterwards.
    /// </summary>
    public void Dispose() {
        foreach (Frame frame in this.frames)
            frame.Dispose();
        this.frames.Clear();
        this.frameIndex = 0;
        this.frameTimer = 0f;
    }

    /// <summary>
    /// Owns one VirtualTexture created through its non-public constructor. The texture is named
    /// with a fresh GUID so every frame gets a distinct name, then backed by a Texture2D filled
    /// with the canvas snapshot.
    /// </summary>
    private sealed class Frame : IDisposable {
        private readonly VirtualTexture virtualTexture;

        public Frame(int width, int height, Color[] pixels, int delayMilliseconds) {
            this.virtualTexture = (VirtualTexture) Activator.CreateInstance(
                typeof(VirtualTexture),
                BindingFlags.Instance | BindingFlags.NonPublic,
                null,
                new object[] {
                    $"IDDisplayGif/{Guid.NewGuid():N}",
                    width,
                    height,
                    new Color(0, 0, 0, 0)
                },
                null
            );
            Texture2D texture = new Texture2D(Engine.Graphics.GraphicsDevice, width, height);
            // Records whether the raw texture has been handed to virtualTexture. A failure before
            // that point disposes the raw texture here, and virtualTexture is disposed in either
            // case before rethrowing.
            bool keepTexture = false;
            try {
                texture.SetData(pixels);
                this.virtualTexture.Texture_Safe = texture;
                keepTexture = true;
                this.Texture = new MTexture(this.virtualTexture);
            } catch {
                if (!keepTexture)
                    texture.Dispose();
                this.virtualTexture.Dispose();
                throw;
            }
            // Clamped to at least 10 ms so Update's catch-up loop always makes progress; 100 ms
            // becomes 0.1 s.
            this.DelaySeconds = Math.Max(10, delayMilliseconds) / 1000f;
        }

        public MTexture Texture { get; }
        public float DelaySeconds { get; }

        public void Dispose()
            => this.virtualTexture.Dispose();
    }

    private sealed class Decoder {
        /// <summary>
        /// The canvas and each single image are limited to 4,000,000 pixels. The sum over all
        /// decoded images is limited to 16,000,000, and that sum is checked before each image is
        /// decompressed.
        /// </summary>
        private const int MaxFrames = 180;
        private const long MaxCanvasPixels = 4_000_000L;
        private const long MaxDecodedPixels = 16_000_000L;

        private readonly Reader reader;
        private readonly List<Frame> frames = new();
        /// <summary>
        /// Composited screen state in row-major order, screenWidth × screenHeight. ReadHeader
        /// allocates it and each image paints onto it in turn.
        /// </summary>
        private Color[] canvas = Array.Empty<Color>();
        private Color[]? globalColorTable;
        private int screenWidth;
        private int screenHeight;
        /// <summary>
        /// Settings from the latest graphic control extension. They apply to the next image only
        /// and are reset to Default after it.
        /// </summary>
        private GraphicControl graphicControl = GraphicControl.Default;
        private long decodedPixels;

        public Decoder(byte[] data) {
            this.reader = new Reader(data);
        }

        /// <summary>
        /// Reads the header, then the blocks. On success, the frame list passes to the returned
        /// animation. On any failure, every frame already in the list is disposed before the
        /// exception propagates.
        /// </summary>
        public IDDisplayGifAnimation Decode() {
            try {
                this.ReadHeader();
                this.ReadBlocks();
                if (this.frames.Count == 0)
                    throw new InvalidDataException("The GIF contains no image frames.");
                return new IDDisplayGifAnimation(this.frames);
            } catch {
                foreach (Frame frame in this.frames)
                    frame.Dispose();
                throw;
            }
        }

        private void ReadHeader() {
            // Only the two GIF signatures are accepted. The logical screen size follows as
            // little-endian 16-bit values.
            string signature = this.reader.ReadAscii(6);
            if (signature != "GIF87a" && signature != "GIF89a")
                throw new InvalidDataException("The file is not a GIF image.");

            this.screenWidth = this.reader.ReadUInt16();
            this.screenHeight = this.reader.ReadUInt16();
            if (this.screenWidth <= 0 || this.screenHeight <= 0 ||
                (long) this.screenWidth * this.screenHeight > MaxCanvasPixels)
                throw new InvalidDataException("The GIF canvas is too large.");

            byte packed = this.reader.ReadByte();
            this.reader.ReadByte(); // Background color.
            this.reader.ReadByte(); // Pixel aspect ratio.
            // The high bit of the packed byte flags a global color table. The low three bits n
            // give its size as 2 << n, so n = 0 gives 2 entries and n = 7 gives 256.
            if ((packed & 0x80) != 0) {
                int entries = 2 << (packed & 0x07);
                this.globalColorTable = this.ReadColorTable(entries);
            }

            // Starts as default Color, which is transparent, so areas that no image covers stay
            // clear.
            this.canvas = new Color[this.screenWidth * this.screenHeight];
        }

        private void ReadBlocks() {
            // Reads blocks until the trailer 0x3B; running out of data exactly at a block boundary
            // also ends decoding without error. 0x21 introduces an extension and 0x2C an image
            // descriptor; any other byte is rejected.
            while (!this.reader.End) {
                byte blockType = this.reader.ReadByte();
                switch (blockType) {
                    case 0x3B:
                        return;
                    case 0x21:
                        this.ReadExtension();
                        break;
                    case 0x2C:
                        this.ReadImage();
                        break;
                    default:
                        throw new InvalidDataException("The GIF contains an unknown block.");
                }
            }
        }

        private void ReadExtension() {
            byte label = this.reader.ReadByte();
            switch (label) {
                case 0xF9:
                    this.ReadGraphicControlExtension();
                    break;
                // Plain-text (0x01) and application (0xFF) extensions open with a fixed-length
                // header block, whose size byte is read and skipped before their data sub-blocks.
                // Other labels skip straight to the sub-blocks.
                case 0x01:
                case 0xFF:
                    int fixedLength = this.reader.ReadByte();
                    this.reader.Skip(fixedLength);
                    this.reader.SkipSubBlocks();
                    break;
                default:
                    this.reader.SkipSubBlocks();
                    break;
            }
        }

        /// <summary>
        /// A graphic control block has a fixed size of 4 and ends with a zero terminator. The
        /// disposal method is bits 2–4 of packed and the transparency flag is bit 0. The delay is
        /// in hundredths of a second: 0 becomes 100 ms, 3 becomes 30 ms, and 1 is raised to 10 ms.
        /// </summary>
        private void ReadGraphicControlExtension() {
            int blockSize = this.reader.ReadByte();
            if (blockSize != 4)
                throw new InvalidDataException("The GIF graphic control extension is invalid.");

            byte packed = this.reader.ReadByte();
            int delayCentiseconds = this.reader.ReadUInt16();
            byte transparentIndex = this.reader.ReadByte();
            if (this.reader.ReadByte() != 0)
                throw new InvalidDataException("The GIF graphic control extension is truncated.");

            this.graphicControl = new GraphicControl(
                disposalMethod: (packed >> 2) & 0x07,
                delayMilliseconds: delayCentiseconds <= 0 ? 100 : Math.Max(10, delayCentiseconds * 10),
                hasTransparency: (packed & 0x01) != 0,
                transparentIndex: transparentIndex
            );
        }

        /// <summary>
        /// An image descriptor gives the position and size on the canvas, then packed flags: bit 7
        /// marks a local color table and bit 6 marks interlacing.
        /// </summary>
        private void ReadImage() {
            int left = this.reader.ReadUInt16();
            int top = this.reader.ReadUInt16();
            int width = this.reader.ReadUInt16();
            int height = this.reader.ReadUInt16();
            byte packed = this.reader.ReadByte();

            // Size limits are checked before the pixel data is read, so an oversized image fails
            // without being decompressed.
            if (width <= 0 || height <= 0 || (long) width * height > MaxCanvasPixels ||
                this.decodedPixels + ((long) width * height) > MaxDecodedPixels)
                throw new InvalidDataException("The GIF contains too many pixels.");

            Color[]? localColorTable = null;
            if ((packed & 0x80) != 0) {
                int entries = 2 << (packed & 0x07);
                localColorTable = this.ReadColorTable(entries);
            }

            // A local table overrides the global one for this image only.
            Color[]? colorTable = localColorTable ?? this.globalColorTable;
            if (colorTable == null)
                throw new InvalidDataException("The GIF has no color table.");

            int minimumCodeSize = this.reader.ReadByte();
            byte[] compressedData = this.reader.ReadSubBlocks();
            // Lzw must return exactly width * height palette indices, stored row after row.
            byte[] indices = Lzw.Decode(compressedData, minimumCodeSize, checked(width * height));
            // Disposal method 3 restores the canvas as it was before this image, so a copy is
            // taken before drawing; other methods need no copy.
            Color[] restoreCanvas = this.graphicControl.DisposalMethod == 3 ? (Color[]) this.canvas.Clone() : Array.Empty<Color>();
            this.DrawImage(left, top, width, height, (packed & 0x40) != 0, indices, colorTable);
            // The frame gets its own copy of the composited canvas, so later drawing and disposal
            // do not alter it.
            this.frames.Add(new Frame(this.screenWidth, this.screenHeight, (Color[]) this.canvas.Clone(), this.graphicControl.DelayMilliseconds));
            this.decodedPixels += (long) width * height;

            // Disposal runs after the frame is captured. It shapes the canvas the next image draws
            // onto, not this frame.
            this.ApplyDisposal(left, top, width, height, restoreCanvas);
            this.graphicControl = GraphicControl.Default;

            // Checked after adding, so the 181st frame raises the error and Decode disposes it
            // along with the rest.
            if (this.frames.Count > MaxFrames)
                throw new InvalidDataException("The GIF contains too many frames.");
        }

        /// <summary>
        /// Reads colorCount RGB triples as fully opaque colors.
        /// </summary>
        private Color[] ReadColorTable(int colorCount) {
            Color[] colors = new Color[colorCount];
            for (int i = 0; i < colors.Length; i++) {
                colors[i] = new Color(
                    this.reader.ReadByte(),
                    this.reader.ReadByte(),
                    this.reader.ReadByte(),
                    255
                );
            }
            return colors;
        }

        private void DrawImage(
            int left,
            int top,
            int width,
            int height,
            bool interlaced,
            byte[] indices,
            Color[] colorTable
        ) {
            // indices are consumed in order. With interlacing, stored row r lands on canvas row
            // GetInterlacedRow(r, height).
            int sourceIndex = 0;
            for (int row = 0; row < height; row++) {
                int mappedRow = interlaced ? GetInterlacedRow(row, height) : row;
                for (int column = 0; column < width; column++) {
                    byte colorIndex = indices[sourceIndex++];
                    int canvasX = left + column;
                    int canvasY = top + mappedRow;
                    // Pixels outside the canvas and pixels with the transparent index are skipped,
                    // leaving the canvas as it was there. Only painted pixels have their index
                    // checked against the table.
                    if (canvasX < 0 || canvasX >= this.screenWidth ||
                        canvasY < 0 || canvasY >= this.screenHeight ||
                        (this.graphicControl.HasTransparency && colorIndex == this.graphicControl.TransparentIndex))
                        continue;
                    if (colorIndex >= colorTable.Length)
                        throw new InvalidDataException("The GIF references an invalid color.");

                    this.canvas[canvasY * this.screenWidth + canvasX] = colorTable[colorIndex];
                }
            }
        }

        private void ApplyDisposal(
            int left,
            int top,
            int width,
            int height,
            Color[] restoreCanvas
        ) {
            // Method 2 clears the image rectangle, clipped to the canvas, to transparent. Method 3
            // swaps in the copy taken before drawing. Any other value leaves the canvas as drawn,
            // so the next image paints over it.
            switch (this.graphicControl.DisposalMethod) {
                case 2:
                    for (int row = 0; row < height; row++) {
                        int canvasY = top + row;
                        if (canvasY < 0 || canvasY >= this.screenHeight)
                            continue;
                        for (int column = 0; column < width; column++) {
                            int canvasX = left + column;
                            if (canvasX >= 0 && canvasX < this.screenWidth)
                                this.canvas[canvasY * this.screenWidth + canvasX] = new Color(0, 0, 0, 0);
                        }
                    }
                    break;
                case 3:
                    if (restoreCanvas.Length == this.canvas.Length)
                        this.canvas = restoreCanvas;
                    break;
            }
        }

        /// <summary>
        /// Maps the r-th stored row of an interlaced image to its real row. Pass 1 stores rows 0,
        /// 8, 16…, pass 2 rows 4, 12…, pass 3 rows 2, 6, 10…, and pass 4 the odd rows. For height
        /// 10, stored rows 0–9 map to 0, 8, 4, 2, 6, 1, 3, 5, 7, 9.
        /// </summary>
        private static int GetInterlacedRow(int sourceRow, int height) {
            int pass1 = (height + 7) / 8;
            if (sourceRow < pass1)
                return sourceRow * 8;

            sourceRow -= pass1;
            int pass2 = (height + 7 - 4) / 8;
            if (sourceRow < pass2)
                return 4 + sourceRow * 8;

            sourceRow -= pass2;
            int pass3 = (height + 3 - 2) / 4;
            if (sourceRow < pass3)
                return 2 + sourceRow * 4;

            sourceRow -= pass3;
            return 1 + sourceRow * 2;
        }
    }

    private readonly struct GraphicControl {
        /// <summary>
        /// Used when no graphic control extension precedes an image: no disposal, a 100 ms delay
        /// and no transparency.
        /// </summary>
        public static GraphicControl Default => new GraphicControl(0, 100, false, 0);

        public GraphicControl(int disposalMethod, int delayMilliseconds, bool hasTransparency, byte transparentIndex) {
            this.DisposalMethod = disposalMethod;
            this.DelayMilliseconds = delayMilliseconds;
            this.HasTransparency = hasTransparency;
            this.TransparentIndex = transparentIndex;
        }

        public int DisposalMethod { get; }
        public int DelayMilliseconds { get; }
        public bool HasTransparency { get; }
        public byte TransparentIndex { get; }
    }

    private static class Lzw {
        /// <summary>
        /// Codes below clearCode are literal bytes, clearCode resets the table and code width, and
        /// clearCode + 1 ends the data. With minimumCodeSize 2, the clear code is 4 and the end
        /// code is 5. Codes start 3 bits wide, widen to 4 once the table reaches 8 entries, and
        /// grow up to a 12-bit, 4096-entry table.
        /// </summary>
        public static byte[] Decode(byte[] data, int minimumCodeSize, int pixelCount) {
            if (minimumCodeSize < 2 || minimumCodeSize > 8)
                throw new InvalidDataException("The GIF LZW code size is invalid.");

            int clearCode = 1 << minimumCodeSize;
            int endOfInformation = clearCode + 1;
            int codeSize = minimumCodeSize + 1;
            List<byte[]> dictionary = CreateDictionary(clearCode);
            List<byte> output = new(pixelCount);
            byte[]? previous = null;
            int bitPosition = 0;

            // Stops when enough pixels are produced, when the bits run out, or at the end code.
            // Any result short of pixelCount is rejected below.
            while (output.Count < pixelCount) {
                int code = ReadCode(data, ref bitPosition, codeSize);
                if (code < 0)
                    break;

                if (code == clearCode) {
                    dictionary = CreateDictionary(clearCode);
                    codeSize = minimumCodeSize + 1;
                    previous = null;
                    continue;
                }

                if (code == endOfInformation)
                    break;

                byte[] entry;
                if (code < dictionary.Count) {
                    entry = dictionary[code];
                } else if (code == dictionary.Count && previous != null) {
                    entry = Append(previous, previous[0]);
                } else {
                    throw new InvalidDataException("The GIF LZW stream is invalid.");
                }

                // Output is cut off at pixelCount, so any surplus in the last entry is dropped.
                for (int i = 0; i < entry.Length && output.Count < pixelCount; i++)
                    output.Add(entry[i]);

                // No entry is added for the first code after a clear, since there is no previous
                // sequence. Once the table holds 4096 entries it stops growing and the width stays
                // at 12 bits.
                if (previous != null && dictionary.Count < 4096) {
                    dictionary.Add(Append(previous, entry[0]));
                    if (dictionary.Count == 1 << codeSize && codeSize < 12)
                        codeSize++;
                }
                previous = entry;
            }

            if (output.Count != pixelCount)
                throw new InvalidDataException("The GIF LZW stream ended before the frame was complete.");
            return output.ToArray();
        }

        /// <summary>
        /// Seeds one single-byte entry per literal plus two empty placeholders for the clear and
        /// end codes, so the first new entry gets code clearCode + 2.
        /// </summary>
        private static List<byte[]> CreateDictionary(int clearCode) {
            List<byte[]> dictionary = new(4096);
            for (int i = 0; i < clearCode; i++)
                dictionary.Add(new[] { (byte) i });
            dictionary.Add(Array.Empty<byte>());
            dictionary.Add(Array.Empty<byte>());
            return dictionary;
        }

        private static byte[] Append(byte[] prefix, byte value) {
            byte[] result = new byte[prefix.Length + 1];
            Buffer.BlockCopy(prefix, 0, result, 0, prefix.Length);
            result[prefix.Length] = value;
            return result;
        }

        /// <summary>
        /// Reads codeSize bits least-significant first, across byte boundaries, and returns -1
        /// rather than reading past the data. For example, bytes 0x8C 0x2D read as 3-bit codes give
        /// 4, then 1, then 6.
        /// </summary>
        private static int ReadCode(byte[] data, ref int bitPosition, int codeSize) {
            if (bitPosition + codeSize > data.Length * 8)
                return -1;

            int code = 0;
            for (int bit = 0; bit < codeSize; bit++) {
                int absoluteBit = bitPosition + bit;
                int byteIndex = absoluteBit >> 3;
                int bitIndex = absoluteBit & 7;
                code |= ((data[byteIndex] >> bitIndex) & 1) << bit;
            }
            bitPosition += codeSize;
            return code;
        }
    }

    /// <summary>
    /// Forward-only cursor over the file bytes; a read past the end throws EndOfStreamException.
    /// </summary>
    private sealed class Reader {
        private readonly byte[] data;
        private int position;

        public Reader(byte[] data) {
            this.data = data;
        }

        public bool End => this.position >= this.data.Length;

        public byte ReadByte() {
            if (this.position >= this.data.Length)
                throw new EndOfStreamException("The GIF ended unexpectedly.");
            return this.data[this.position++];
        }

        /// <summary>
        /// Little-endian: the low byte comes first.
        /// </summary>
        public int ReadUInt16()
            => this.ReadByte() | (this.ReadByte() << 8);

        public string ReadAscii(int length) {
            byte[] bytes = new byte[length];
            for (int i = 0; i < bytes.Length; i++)
                bytes[i] = this.ReadByte();
            return System.Text.Encoding.ASCII.GetString(bytes);
        }

        public void Skip(int length) {
            if (length < 0 || this.position + length > this.data.Length)
                throw new EndOfStreamException("The GIF block is truncated.");
            this.position += length;
        }

        /// <summary>
        /// Concatenates the payloads of a sub-block chain. Each block is a length byte followed by
        /// that many bytes, and a zero length ends the chain.
        /// </summary>
        public byte[] ReadSubBlocks() {
            List<byte> accumulated = new();
            while (true) {
                int size = this.ReadByte();
                if (size == 0)
                    return accumulated.ToArray();

                for (int i = 0; i < size; i++)
                    accumulated.Add(this.ReadByte());
            }
        }

        public void SkipSubBlocks() {
            while (true) {
                int size = this.ReadByte();
                if (size == 0)
                    break;
                this.Skip(size);
            }
        }
    }
}
