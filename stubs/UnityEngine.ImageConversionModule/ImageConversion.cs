// Stand-in for the Unity engine API: ImageConversion.LoadImage, decoding 8-bit non-interlaced PNG files.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine;

public static class ImageConversion
{
    public static bool LoadImage(Texture2D tex, byte[] data) => LoadImage(tex, data, false);

    public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
    {
        if (tex == null || data == null) return false;
        int w, h;
        Color32[] pixels;
        try { pixels = Decode(data, out w, out h); }
        catch (Exception) { return false; }
        if (pixels == null) return false;
        tex.Reinitialize(w, h, TextureFormat.RGBA32, tex.mipmapCount > 1);
        tex.SetPixels32(pixels);
        tex.Apply(true, markNonReadable);
        return true;
    }

    static readonly byte[] signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
    static uint[] crcTable;

    static uint Be(byte[] d, int i) => (uint)(d[i] << 24 | d[i + 1] << 16 | d[i + 2] << 8 | d[i + 3]);

    static uint Crc(byte[] d, int start, int length)
    {
        if (crcTable == null)
        {
            var t = new uint[256];
            for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1; t[n] = c; }
            crcTable = t;
        }
        uint r = 0xFFFFFFFFu;
        for (int i = start; i < start + length; i++) r = crcTable[(r ^ d[i]) & 0xFF] ^ (r >> 8);
        return r ^ 0xFFFFFFFFu;
    }

    // Returns the pixels bottom row first, or null when the data is not a supported PNG.
    static Color32[] Decode(byte[] d, out int w, out int h)
    {
        w = h = 0;
        // Only PNG data is accepted here, so a JPG, which Unity also loads, makes LoadImage return
        // false.
        if (d.Length < 8) return null;
        for (int i = 0; i < 8; i++) if (d[i] != signature[i]) return null;
        int colorType = -1, pos = 8;
        bool ended = false;
        var idat = new MemoryStream();
        while (pos + 12 <= d.Length && !ended)
        {
            long len = Be(d, pos);
            if (len > d.Length - pos - 12) return null;
            int body = pos + 8, n = (int)len;
            if (Crc(d, pos + 4, n + 4) != Be(d, body + n)) return null;
            string type = System.Text.Encoding.ASCII.GetString(d, pos + 4, 4);
            if (type == "IHDR")
            {
                if (n != 13) return null;
                w = (int)Be(d, body); h = (int)Be(d, body + 4);
                colorType = d[body + 9];
                if (w <= 0 || h <= 0 || w > 16384 || h > 16384 || d[body + 8] != 8 || d[body + 10] != 0 || d[body + 11] != 0 || d[body + 12] != 0) return null;
                // Palette images (color type 3) and, through the bit-depth check above, 16-bit
                // images are refused here, though Unity's loader accepts both.
                if (colorType != 0 && colorType != 2 && colorType != 4 && colorType != 6) return null;
            }
            else if (type == "IDAT") idat.Write(d, body, n);
            else if (type == "IEND") ended = true;
            pos = body + n + 4;
        }
        if (colorType < 0 || !ended || idat.Length == 0) return null;

        int channels = colorType == 0 ? 1 : colorType == 2 ? 3 : colorType == 4 ? 2 : 4;
        int stride = w * channels;
        var raw = new byte[(long)h * (stride + 1)];
        idat.Position = 0;
        using (var z = new ZLibStream(idat, CompressionMode.Decompress))
        {
            int got = 0, r;
            while (got < raw.Length && (r = z.Read(raw, got, raw.Length - got)) > 0) got += r;
            if (got < raw.Length) return null;
        }

        var prev = new byte[stride];
        var cur = new byte[stride];
        var pixels = new Color32[w * h];
        for (int y = 0; y < h; y++)
        {
            int row = y * (stride + 1), filter = raw[row];
            if (filter > 4) return null;
            for (int i = 0; i < stride; i++)
            {
                int x = raw[row + 1 + i], a = i >= channels ? cur[i - channels] : 0, b = prev[i], c = i >= channels ? prev[i - channels] : 0;
                switch (filter)
                {
                    case 1: x += a; break;
                    case 2: x += b; break;
                    case 3: x += (a + b) >> 1; break;
                    case 4: x += Paeth(a, b, c); break;
                }
                cur[i] = (byte)x;
            }
            int dst = (h - 1 - y) * w;
            for (int px = 0; px < w; px++)
            {
                int s = px * channels;
                pixels[dst + px] = channels switch
                {
                    1 => new Color32(cur[s], cur[s], cur[s], 255),
                    2 => new Color32(cur[s], cur[s], cur[s], cur[s + 1]),
                    3 => new Color32(cur[s], cur[s + 1], cur[s + 2], 255),
                    _ => new Color32(cur[s], cur[s + 1], cur[s + 2], cur[s + 3]),
                };
            }
            (prev, cur) = (cur, prev);
        }
        return pixels;
    }

    static int Paeth(int a, int b, int c)
    {
        int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }
}
