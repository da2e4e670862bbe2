// Stand-in for the Unity engine: PNG writing and reading for Texture2D, on System.IO.Compression.
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace UnityEngine
{
    /// <summary>Converts textures to and from PNG files.</summary>
    public static class ImageConversion
    {
        private static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        private static uint[] crcTable;

        /// <summary>The texture as a PNG: RGB for RGB24 textures, else RGBA, top row first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            bool alpha = tex.format != TextureFormat.RGB24;
            int channels = alpha ? 4 : 3;
            int w = tex.width, h = tex.height;
            byte[] raw = new byte[h * (1 + w * channels)];
            int at = 0;
            // PNG rows run from the top; the texture's rows run from the bottom.
            for (int y = h - 1; y >= 0; y--)
            {
                raw[at++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex.pixels[y * w + x];
                    raw[at++] = c.r;
                    raw[at++] = c.g;
                    raw[at++] = c.b;
                    if (alpha)
                        raw[at++] = c.a;
                }
            }
            using MemoryStream png = new MemoryStream();
            png.Write(Signature, 0, Signature.Length);
            byte[] header = new byte[13];
            WriteBigEndian(header, 0, (uint)w);
            WriteBigEndian(header, 4, (uint)h);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            WriteChunk(png, "IHDR", header);
            using (MemoryStream packed = new MemoryStream())
            {
                using (ZLibStream zlib = new ZLibStream(packed, CompressionLevel.Optimal, true))
                    zlib.Write(raw, 0, raw.Length);
                WriteChunk(png, "IDAT", packed.ToArray());
            }
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        /// <summary>Reads an 8-bit PNG into the texture, resizing it; false when the data is not such a PNG.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                return Decode(tex, data);
            }
            catch (Exception e) when (e is InvalidDataException || e is IndexOutOfRangeException || e is ArgumentException || e is IOException)
            {
                return false;
            }
        }

        private static bool Decode(Texture2D tex, byte[] data)
        {
            if (data == null || data.Length < Signature.Length)
                return false;
            for (int i = 0; i < Signature.Length; i++)
            {
                if (data[i] != Signature[i])
                    return false;
            }
            int w = 0, h = 0, colorType = 0, depth = 0, interlace = 0;
            byte[] palette = null, paletteAlpha = null;
            MemoryStream packed = new MemoryStream();
            int at = Signature.Length;
            while (at + 8 <= data.Length)
            {
                int length = (int)ReadBigEndian(data, at);
                string type = Encoding.ASCII.GetString(data, at + 4, 4);
                int body = at + 8;
                if (type == "IHDR")
                {
                    w = (int)ReadBigEndian(data, body);
                    h = (int)ReadBigEndian(data, body + 4);
                    depth = data[body + 8];
                    colorType = data[body + 9];
                    interlace = data[body + 12];
                }
                else if (type == "PLTE")
                {
                    palette = new byte[length];
                    Array.Copy(data, body, palette, 0, length);
                }
                else if (type == "tRNS")
                {
                    paletteAlpha = new byte[length];
                    Array.Copy(data, body, paletteAlpha, 0, length);
                }
                else if (type == "IDAT")
                {
                    packed.Write(data, body, length);
                }
                else if (type == "IEND")
                {
                    break;
                }
                at = body + length + 4;
            }
            int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 3 ? 1 : colorType == 4 ? 2 : colorType == 6 ? 4 : 0;
            // Only 8-bit, non-interlaced PNGs are accepted here; anything else returns false and
            // leaves the texture untouched. Unity's LoadImage also reads JPG data, which this stub
            // refuses at the signature check above.
            if (w <= 0 || h <= 0 || depth != 8 || interlace != 0 || channels == 0 || (colorType == 3 && palette == null))
                return false;
            byte[] raw;
            packed.Position = 0;
            using (ZLibStream zlib = new ZLibStream(packed, CompressionMode.Decompress))
            using (MemoryStream inflated = new MemoryStream())
            {
                zlib.CopyTo(inflated);
                raw = inflated.ToArray();
            }
            int stride = w * channels;
            if (raw.Length < h * (stride + 1))
                return false;
            byte[] previous = new byte[stride], row = new byte[stride];
            tex.Resize(w, h);
            for (int y = 0; y < h; y++)
            {
                int filter = raw[y * (stride + 1)];
                Array.Copy(raw, y * (stride + 1) + 1, row, 0, stride);
                Unfilter(filter, row, previous, channels);
                for (int x = 0; x < w; x++)
                {
                    int p = x * channels;
                    Color32 c;
                    switch (colorType)
                    {
                        case 0:
                            c = new Color32(row[p], row[p], row[p], 255);
                            break;
                        case 2:
                            c = new Color32(row[p], row[p + 1], row[p + 2], 255);
                            break;
                        case 3:
                            int index = row[p];
                            byte a = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255;
                            c = new Color32(palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2], a);
                            break;
                        case 4:
                            c = new Color32(row[p], row[p], row[p], row[p + 1]);
                            break;
                        default:
                            c = new Color32(row[p], row[p + 1], row[p + 2], row[p + 3]);
                            break;
                    }
                    // The PNG's top row is the texture's last.
                    tex.pixels[(h - 1 - y) * w + x] = c;
                }
                byte[] swap = previous;
                previous = row;
                row = swap;
            }
            tex.format = colorType == 2 || colorType == 0 ? TextureFormat.RGB24 : TextureFormat.RGBA32;
            return true;
        }

        /// <summary>Undoes a PNG row filter in place.</summary>
        private static void Unfilter(int filter, byte[] row, byte[] previous, int bpp)
        {
            for (int i = 0; i < row.Length; i++)
            {
                int left = i >= bpp ? row[i - bpp] : 0;
                int up = previous[i];
                int upLeft = i >= bpp ? previous[i - bpp] : 0;
                int add;
                switch (filter)
                {
                    case 1: add = left; break;
                    case 2: add = up; break;
                    case 3: add = (left + up) / 2; break;
                    case 4: add = Paeth(left, up, upLeft); break;
                    default: add = 0; break;
                }
                row[i] = (byte)(row[i] + add);
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c;
            int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            if (pa <= pb && pa <= pc)
                return a;
            return pb <= pc ? b : c;
        }

        private static void WriteChunk(Stream output, string type, byte[] body)
        {
            byte[] head = new byte[8];
            WriteBigEndian(head, 0, (uint)body.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            output.Write(head, 0, 8);
            output.Write(body, 0, body.Length);
            uint crc = Crc(Crc(0xFFFFFFFFu, head, 4, 4), body, 0, body.Length) ^ 0xFFFFFFFFu;
            byte[] tail = new byte[4];
            WriteBigEndian(tail, 0, crc);
            output.Write(tail, 0, 4);
        }

        /// <summary>The CRC-32 every PNG chunk ends with.</summary>
        private static uint Crc(uint crc, byte[] bytes, int start, int count)
        {
            if (crcTable == null)
            {
                uint[] table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++)
                        c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                crcTable = table;
            }
            for (int i = start; i < start + count; i++)
                crc = crcTable[(crc ^ bytes[i]) & 0xFF] ^ (crc >> 8);
            return crc;
        }

        private static void WriteBigEndian(byte[] buffer, int at, uint value)
        {
            buffer[at] = (byte)(value >> 24);
            buffer[at + 1] = (byte)(value >> 16);
            buffer[at + 2] = (byte)(value >> 8);
            buffer[at + 3] = (byte)value;
        }

        private static uint ReadBigEndian(byte[] buffer, int at)
        {
            return (uint)(buffer[at] << 24 | buffer[at + 1] << 16 | buffer[at + 2] << 8 | buffer[at + 3]);
        }
    }
}
