/*
 * Captcha picture of the account-service stand-in: draws a digit code with a built-in 5x7 bitmap
 * font and encodes it as an RGB PNG by hand (zlib from System.IO.Compression, CRC-32 below),
 * because System.Drawing is not available to .NET on Linux.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace AccountServer;

internal static class CaptchaImage
{
    /// <summary>Same size as the sign-up form's picture frame.</summary>
    private const int Width = 204, Height = 60, Scale = 5, Gap = 8;

    /// <summary>Digits 0-9, seven rows each, the low five bits of a row are its pixels (left = 0x10).</summary>
    private static readonly byte[][] Font =
    {
        new byte[] { 0x0E, 0x11, 0x13, 0x15, 0x19, 0x11, 0x0E },
        new byte[] { 0x04, 0x0C, 0x04, 0x04, 0x04, 0x04, 0x0E },
        new byte[] { 0x0E, 0x11, 0x01, 0x02, 0x04, 0x08, 0x1F },
        new byte[] { 0x1F, 0x02, 0x04, 0x02, 0x01, 0x11, 0x0E },
        new byte[] { 0x02, 0x06, 0x0A, 0x12, 0x1F, 0x02, 0x02 },
        new byte[] { 0x1F, 0x10, 0x1E, 0x01, 0x01, 0x11, 0x0E },
        new byte[] { 0x06, 0x08, 0x10, 0x1E, 0x11, 0x11, 0x0E },
        new byte[] { 0x1F, 0x01, 0x02, 0x04, 0x08, 0x08, 0x08 },
        new byte[] { 0x0E, 0x11, 0x11, 0x0E, 0x11, 0x11, 0x0E },
        new byte[] { 0x0E, 0x11, 0x11, 0x0F, 0x01, 0x02, 0x0C },
    };

    /// <summary>PNG bytes showing the digits of code, each nudged up or down a little, over light speckles.</summary>
    public static byte[] Png(string code)
    {
        var px = new byte[Width * Height * 3];
        Array.Fill(px, (byte)0xF4);
        for (int i = 0; i < 300; i++)
            Set(px, RandomNumberGenerator.GetInt32(Width), RandomNumberGenerator.GetInt32(Height), 0xB8, 0xC4, 0xD8);
        int textWidth = code.Length * 5 * Scale + (code.Length - 1) * Gap;
        int x0 = (Width - textWidth) / 2;
        for (int d = 0; d < code.Length; d++)
        {
            byte[] glyph = Font[code[d] - '0'];
            int gx = x0 + d * (5 * Scale + Gap), gy = (Height - 7 * Scale) / 2 + RandomNumberGenerator.GetInt32(-5, 6);
            for (int row = 0; row < 7; row++)
                for (int col = 0; col < 5; col++)
                    if ((glyph[row] & (0x10 >> col)) != 0)
                        for (int dy = 0; dy < Scale; dy++)
                            for (int dx = 0; dx < Scale; dx++)
                                Set(px, gx + col * Scale + dx, gy + row * Scale + dy, 0x1F, 0x3A, 0x6E);
        }
        return Encode(px);
    }

    private static void Set(byte[] px, int x, int y, byte r, byte g, byte b)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height) return;
        int i = (y * Width + x) * 3;
        px[i] = r; px[i + 1] = g; px[i + 2] = b;
    }

    /// <summary>8-bit RGB PNG: signature, IHDR, one zlib IDAT of filter-0 rows, IEND.</summary>
    private static byte[] Encode(byte[] px)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < Height; y++)
        {
            raw.WriteByte(0);
            raw.Write(px, y * Width * 3, Width * 3);
        }
        var z = new MemoryStream();
        using (var zs = new ZLibStream(z, CompressionLevel.Optimal, leaveOpen: true)) raw.WriteTo(zs);

        var png = new MemoryStream();
        png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
        var ihdr = new byte[13];
        BigEndian(ihdr, 0, Width);
        BigEndian(ihdr, 4, Height);
        ihdr[8] = 8;  // bit depth
        ihdr[9] = 2;  // colour type RGB; compression, filter and interlace stay 0
        Chunk(png, "IHDR", ihdr);
        Chunk(png, "IDAT", z.ToArray());
        Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    private static void Chunk(Stream s, string type, byte[] data)
    {
        var head = new byte[8];
        BigEndian(head, 0, data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        s.Write(head);
        s.Write(data);
        var crc = new byte[4];
        BigEndian(crc, 0, (int)Crc32(head.AsSpan(4).ToArray().Concat(data)));
        s.Write(crc);
    }

    private static void BigEndian(byte[] b, int at, int v)
    {
        b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v;
    }

    /// <summary>CRC-32 (polynomial 0xEDB88320) over the chunk type and data, as PNG requires.</summary>
    private static uint Crc32(IEnumerable<byte> bytes)
    {
        uint c = 0xFFFFFFFF;
        foreach (byte b in bytes)
        {
            c ^= b;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
        }
        return c ^ 0xFFFFFFFF;
    }
}
