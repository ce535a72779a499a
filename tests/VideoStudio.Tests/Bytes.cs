/*
 * Builds the smallest byte arrays that carry each file kind's leading signature and header fields,
 * so tests can hand the app images, audio, fonts and video without real media. Every call returns
 * a new array. Png and Ttf write their multi-byte fields through the BigEndian helper, while Wav
 * writes its numbers with BitConverter and sizes its data from the length asked for.
 */
using System.Text;

namespace VideoStudio.Tests;

/// <summary>Small files of each kind the app tells apart by their bytes.</summary>
public static class Bytes
{
    /// <summary>
    /// Returns 33 bytes: the fixed 16-byte header, then the width at offset 16 and the height at
    /// offset 20, four big-endian bytes each, with the rest left zero.
    /// </summary>
    public static byte[] Png(int width, int height)
    {
        var b = new byte[33];
        new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R' }.CopyTo(b, 0);
        BigEndian(b, 16, width);
        BigEndian(b, 20, height);
        return b;
    }

    /// <summary>Start of image, an APP0 segment, then a baseline frame header.</summary>
    public static byte[] Jpeg(int width, int height) => new byte[]
    {
        0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x04, 0x00, 0x00,
        0xFF, 0xC0, 0x00, 0x11, 0x08, (byte)(height >> 8), (byte)height, (byte)(width >> 8), (byte)width, 0x03, 0x01, 0x11, 0x00,
    };

    /// <summary>A WAV of 8,000 bytes a second.</summary>
    public static byte[] Wav(double seconds)
    {
        // The data length is seconds times 8,000, truncated, and the array adds 44 header bytes;
        // 0.5 seconds gives 4,000 data bytes in a 4,044-byte array, and the 4,000 is also written
        // at offset 40.
        var data = (int)(seconds * 8000);
        var b = new byte[44 + data];
        Encoding.ASCII.GetBytes("RIFF").CopyTo(b, 0);
        Encoding.ASCII.GetBytes("WAVEfmt ").CopyTo(b, 8);
        b[16] = 16; b[20] = 1; b[22] = 1;
        BitConverter.GetBytes(8000).CopyTo(b, 24);
        BitConverter.GetBytes(8000).CopyTo(b, 28);
        b[32] = 1; b[34] = 8;
        Encoding.ASCII.GetBytes("data").CopyTo(b, 36);
        BitConverter.GetBytes(data).CopyTo(b, 40);
        return b;
    }

    public static byte[] Mp3() => Encoding.ASCII.GetBytes("ID3\u0004\0\0\0\0\0\0").Concat(new byte[32]).ToArray();

    /// <summary>A TrueType header with one 'name' table naming the family (1) and style (2), Windows English.</summary>
    public static byte[] Ttf(string family, string style)
    {
        var strings = Encoding.BigEndianUnicode.GetBytes(family + style);
        // Layout: a 12-byte font header, one 16-byte table record, the 6-byte name header at 28,
        // two 12-byte name records, then the UTF-16 big-endian strings; "Inter" and "Bold" give 58
        // + 18 = 76 bytes.
        var b = new byte[12 + 16 + 6 + 24 + strings.Length];
        b[1] = 1; b[5] = 1;
        Encoding.ASCII.GetBytes("name").CopyTo(b, 12);
        BigEndian(b, 20, 28);
        var t = 28;
        b[t + 3] = 2; b[t + 5] = 6 + 24;
        var records = new[] { (Id: 1, Length: family.Length * 2, Offset: 0), (Id: 2, Length: style.Length * 2, Offset: family.Length * 2) };
        for (var i = 0; i < 2; i++)
        {
            var r = t + 6 + 12 * i;
            b[r + 1] = 3; b[r + 3] = 1; b[r + 4] = 0x04; b[r + 5] = 0x09;
            // Id, length and offset each go into a single low byte, so the records are right only
            // while each value is below 256; with "Inter" the style record gets offset 10 and
            // length 8.
            b[r + 7] = (byte)records[i].Id; b[r + 9] = (byte)records[i].Length; b[r + 11] = (byte)records[i].Offset;
        }
        strings.CopyTo(b, t + 30);
        return b;
    }

    public static byte[] Mp4() => Encoding.ASCII.GetBytes("\0\0\0\u0018ftypisom\0\0\u0002\0isomiso2").Concat(new byte[40]).ToArray();

    private static void BigEndian(byte[] b, int at, int value)
    {
        b[at] = (byte)(value >> 24); b[at + 1] = (byte)(value >> 16); b[at + 2] = (byte)(value >> 8); b[at + 3] = (byte)value;
    }
}
