// Stand-in for the engine's renderer: a screenshot is a blank texture of a fixed size, and EncodeToPNG writes
// it as a PNG (8-bit RGBA, every pixel zero).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            // Always 320 by 180 pixels here, whatever the screen; Unity's texture has the size of
            // the screen.
            return new Texture2D(320, 180);
        }
    }

    public class Texture2D : Object
    {
        public readonly int width;
        public readonly int height;

        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }

        public byte[] EncodeToPNG()
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            byte[] header = new byte[13];
            WriteBigEndian(header, 0, (uint)width);
            WriteBigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = 6;
            WriteChunk(png, "IHDR", header);
            var pixels = new MemoryStream();
            using (var zlib = new ZLibStream(pixels, CompressionLevel.Optimal, true))
            {
                // Each row: filter type 0, then four zero bytes a pixel.
                zlib.Write(new byte[(width * 4 + 1) * height]);
            }
            WriteChunk(png, "IDAT", pixels.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(MemoryStream png, string type, byte[] data)
        {
            byte[] chunk = new byte[data.Length + 12];
            WriteBigEndian(chunk, 0, (uint)data.Length);
            Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++)
            {
                crc ^= chunk[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                }
            }
            WriteBigEndian(chunk, data.Length + 8, ~crc);
            png.Write(chunk);
        }

        static void WriteBigEndian(byte[] bytes, int offset, uint value)
        {
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(bytes.AsSpan(offset), value);
        }
    }
}
