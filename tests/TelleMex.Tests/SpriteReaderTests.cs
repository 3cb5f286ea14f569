/*
 * Builds small Tibia.dat, Tibia.spr and items.otb files in a per-test temporary directory, loads
 * them through ThingSpriteAtlas and ItemOtbMap, and checks the result. Item and creature images
 * are inspected by decoding the returned PNG bytes back to RGBA pixels. Every test writes its own
 * files, and Dispose removes the directory.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using TelleMex.Core;

namespace TelleMex.Tests;

public sealed class SpriteReaderTests : IDisposable
{
    /// <summary>
    /// Each test instance gets a fresh directory, so tests never see each other's files.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("tmx-sprites-").FullName;

    public void Dispose() => Directory.Delete(dir, true);

    // Tibia.dat 8.60: item 100 is 2×1 tiles on sprite 1; outfit 1 has a base layer (sprite 1) and a colour mask (sprite 2).
    void WriteThings(byte itemFlag = 0x00)
    {
        var dat = new BinaryWriter(File.Create(Path.Combine(dir, "Tibia.dat")));
        dat.Write(0x4A10u);
        dat.Write((ushort)100);
        dat.Write((ushort)1);
        dat.Write((ushort)0);
        dat.Write((ushort)0);
        dat.Write(itemFlag); dat.Write((ushort)150);
        dat.Write((byte)0x15); dat.Write((ushort)2); dat.Write((ushort)215);
        dat.Write((byte)0xFF);
        dat.Write([2, 1, 32, 1, 1, 1, 1, 1]);
        dat.Write((ushort)1); dat.Write((ushort)0);
        dat.Write((byte)0xFF);
        dat.Write([1, 1, 2, 1, 1, 1, 1]);
        dat.Write((ushort)1); dat.Write((ushort)2);
        dat.Dispose();

        // The header is 4 + 2 + 4 + 4 = 14 bytes, so sprite 1 starts at offset 14. Each sprite
        // record is 3 + 2 + 2 + 2 + 3 = 12 bytes, so sprite 2 starts at 26.
        var spr = new BinaryWriter(File.Create(Path.Combine(dir, "Tibia.spr")));
        spr.Write(0x4B28u);
        spr.Write((ushort)2);
        spr.Write(14u);
        spr.Write(14u + 12);
        foreach (var (r, g, b) in new[] { ((byte)200, (byte)100, (byte)50), ((byte)255, (byte)0, (byte)0) })
        {
            spr.Write([255, 0, 255]);
            // The 7 equals the byte count of the fields that follow it in this record (2 + 2 + 3).
            spr.Write((ushort)7);
            // 33 transparent pixels before the single coloured one puts it at index 33, which is
            // (1,1) in a 32-pixel-wide tile. That is the pixel the creature test reads.
            spr.Write((ushort)33);
            spr.Write((ushort)1);
            spr.Write([r, g, b]);
        }
        spr.Dispose();
    }

    /// <summary>
    /// Assumes 8-bit RGBA with no interlacing. The width is read at byte 16, past the 8-byte
    /// signature and the IHDR length and type.
    /// </summary>
    static (int Width, byte[] Rgba) DecodePng(byte[] png)
    {
        var width = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16));
        var idat = new MemoryStream();
        for (var at = 8; at < png.Length;)
        {
            var length = BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(at));
            if (System.Text.Encoding.ASCII.GetString(png, at + 4, 4) == "IDAT") idat.Write(png, at + 8, length);
            // Each chunk is a 4-byte length, a 4-byte type, the data, then a 4-byte CRC.
            at += 12 + length;
        }
        idat.Position = 0;
        var raw = new MemoryStream();
        new ZLibStream(idat, CompressionMode.Decompress).CopyTo(raw);
        // Each scanline is one filter byte followed by width × 4 RGBA bytes.
        var rows = raw.ToArray().Chunk(width * 4 + 1).ToArray();
        // Only filter type 0 is handled, so every row must use it for the stripped bytes to be raw
        // pixels.
        Assert.All(rows, row => Assert.Equal(0, row[0]));
        return (width, rows.SelectMany(row => row.Skip(1)).ToArray());
    }

    static byte[] Pixel((int Width, byte[] Rgba) image, int x, int y) => image.Rgba.Skip((y * image.Width + x) * 4).Take(4).ToArray();

    [Fact]
    public void ItemPngPutsFirstTileBottomRight()
    {
        WriteThings();
        // The null candidate comes before dir, so the lookup has to pass over it.
        var atlas = ThingSpriteAtlas.Load(ThingSpriteAtlas.FindDirectory([null, dir])!);

        var image = DecodePng(atlas.ItemPng(100)!);

        // Two 32-pixel tiles across give 64. The colour at x = 33 and transparency at x = 1 show
        // that the first tile is drawn on the right.
        Assert.Equal(64, image.Width);
        Assert.Equal(new byte[] { 200, 100, 50, 255 }, Pixel(image, 33, 1));
        Assert.Equal(0, Pixel(image, 1, 1)[3]);
        Assert.Null(atlas.ItemPng(101));
    }

    [Fact]
    public void CreaturePngTintsMaskedPixelsWithOutfitColour()
    {
        WriteThings();
        var atlas = ThingSpriteAtlas.Load(dir);

        // Colour 19 is the first grey step: 255 × 6/7 = 218.
        var image = DecodePng(atlas.CreaturePng(1, 0, 19, 0, 0, 0)!);

        // The mask pixel is red, so the base colour is scaled by 218: 200 × 218 / 255 ≈ 170.98,
        // which truncates to 170. Likewise 100 gives 85 and 50 gives 42.
        Assert.Equal(new byte[] { 170, 85, 42, 255 }, Pixel(image, 1, 1));
        Assert.True(atlas.HasCreature(1));
    }

    [Fact]
    public void UnknownDatAttributeIsRejected()
    {
        // Replaces the default flag byte in the item entry with one the reader does not accept, so
        // Load throws.
        WriteThings(itemFlag: 0x40);

        Assert.Throws<InvalidDataException>(() => ThingSpriteAtlas.Load(dir));
    }

    [Fact]
    public void ItemOtbMapsServerIdsToClientIdsThroughEscapes()
    {
        var tfs = Path.Combine(dir, "data", "items");
        Directory.CreateDirectory(tfs);
        byte[] root = [0, 0, 0, 0, 0xFE, 0, 0, 0, 0, 0, 0x01, 140, 0, .. new byte[140]];
        // server 2400 (0x0960) → client 3070 (0x0BFE): the 0xFE byte is escaped with 0xFD.
        byte[] item = [0xFE, 1, 0, 0, 0, 0, 0x10, 2, 0, 0x60, 0x09, 0x11, 2, 0, 0xFD, 0xFE, 0x0B, 0xFF];
        File.WriteAllBytes(Path.Combine(tfs, "items.otb"), [.. root, .. item, 0xFF]);

        // FindFile locates data/items/items.otb beneath the given root.
        var map = ItemOtbMap.Load(ItemOtbMap.FindFile([dir])!);

        Assert.Equal(3070, map.ClientId(2400));
        // No node carries server id 2401, so the lookup yields null.
        Assert.Null(map.ClientId(2401));
    }
}
