// Stand-in for the Godot engine API (not the engine): Image and the textures the Seldera client uses. Images hold real
// RGBA8 pixels and SavePng writes a real PNG file; a viewport's texture gives a blank image of the viewport's size.
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Godot;

public partial class Image : Resource
{
    public enum Format { Rgba8 = 5 }

    private int _width, _height;
    private byte[] _rgba = [];

    internal Vector2 Size => new(_width, _height);

    /// <summary>
    /// useMipmaps and format are ignored, so the pixels are always RGBA8 with no mipmaps, where
    /// Godot builds the asked format.
    /// </summary>
    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { _width = width, _height = height, _rgba = new byte[width * height * 4] };

    public void SetPixel(int x, int y, Color color)
    {
        // There is no bounds check: an x past the width writes into the next row, and a point
        // outside the buffer throws, where Godot logs an error and writes nothing.
        int i = (y * _width + x) * 4;
        _rgba[i] = ToByte(color.R); _rgba[i + 1] = ToByte(color.G); _rgba[i + 2] = ToByte(color.B); _rgba[i + 3] = ToByte(color.A);
    }

    /// <summary>Writes the pixels as an 8-bit RGBA PNG; the folder must exist, as in Godot.</summary>
    public Error SavePng(string path)
    {
        var raw = new MemoryStream();
        for (int y = 0; y < _height; y++)
        {
            raw.WriteByte(0);
            raw.Write(_rgba, y * _width * 4, _width * 4);
        }
        var idat = new MemoryStream();
        using (var z = new ZLibStream(idat, CompressionLevel.Fastest, true)) raw.WriteTo(z);
        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, (uint)_width);
        WriteBigEndian(ihdr, 4, (uint)_height);
        ihdr[8] = 8; ihdr[9] = 6;
        try
        {
            using var file = File.Create(ProjectSettings.GlobalizePath(path));
            file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
            WriteChunk(file, "IHDR", ihdr);
            WriteChunk(file, "IDAT", idat.ToArray());
            WriteChunk(file, "IEND", []);
            return Error.Ok;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return Error.CantCreate;
        }
    }

    private static byte ToByte(float c) => (byte)Math.Clamp(MathF.Round(c * 255f), 0, 255);

    private static void WriteBigEndian(byte[] buffer, int at, uint value)
    {
        buffer[at] = (byte)(value >> 24); buffer[at + 1] = (byte)(value >> 16); buffer[at + 2] = (byte)(value >> 8); buffer[at + 3] = (byte)value;
    }

    private static void WriteChunk(Stream file, string type, byte[] data)
    {
        var head = new byte[8];
        WriteBigEndian(head, 0, (uint)data.Length);
        Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
        file.Write(head);
        file.Write(data);
        uint crc = 0xFFFFFFFF;
        foreach (var b in head.AsSpan(4).ToArray().Concat(data))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
        }
        var tail = new byte[4];
        WriteBigEndian(tail, 0, ~crc);
        file.Write(tail);
    }
}

public partial class Texture : Resource
{
}

public partial class Texture2D : Texture
{
    public virtual Vector2 GetSize() => Vector2.Zero;
    public virtual Image GetImage() => null;
}

public partial class ImageTexture : Texture2D
{
    private Image _image;

    public static ImageTexture CreateFromImage(Image image) => new() { _image = image };

    /// <summary>
    /// Any image is taken here; Godot refuses one whose size, format or mipmaps differ from the
    /// current image.
    /// </summary>
    public void Update(Image image) => _image = image;

    public override Vector2 GetSize() => _image?.Size ?? Vector2.Zero;
    public override Image GetImage() => _image;
}

/// <summary>What Viewport.GetTexture returns: its image is blank, at the viewport's visible size.</summary>
public partial class ViewportTexture : Texture2D
{
    private readonly Viewport _viewport;

    internal ViewportTexture(Viewport viewport) => _viewport = viewport;

    public override Vector2 GetSize() => _viewport.GetVisibleRect().Size;

    public override Image GetImage()
    {
        var size = GetSize();
        return Image.CreateEmpty((int)size.X, (int)size.Y, false, Image.Format.Rgba8);
    }
}
