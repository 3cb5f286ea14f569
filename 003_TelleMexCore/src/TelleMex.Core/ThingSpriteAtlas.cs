/*
 * Decodes item and creature graphics from a Tibia.dat/Tibia.spr pair and renders them as PNG
 * bytes. Load reads every item and outfit entry from the .dat stream in order, keeping sprite-id
 * tables, while the whole .spr file stays in memory. ItemPng and CreaturePng select one pattern
 * and layer, Draw assembles its 32×32 tiles into an RGBA buffer using Sprite to decode each tile,
 * and Png encodes the result. CreaturePng additionally tints the base layer with the colour mask
 * and overlays addon rows.
 */
using System.Buffers.Binary;
using System.IO.Compression;

namespace TelleMex.Core;

/// <summary>Sprite'y przedmiotów i stworów z Tibia.dat/Tibia.spr klienta 8.60, renderowane do PNG.</summary>
public sealed class ThingSpriteAtlas
{
    sealed record Thing(int Width, int Height, int Layers, int PatternX, int PatternY, int PatternZ, int Phases, ushort[] Sprites);

    readonly Dictionary<int, Thing> items = new();
    readonly Dictionary<int, Thing> outfits = new();
    readonly byte[] spr;

    ThingSpriteAtlas(byte[] spr) => this.spr = spr;

    /// <summary>Pierwszy katalog z Tibia.dat i Tibia.spr: sam korzeń albo data/things/860 (układ OTClienta).</summary>
    public static string? FindDirectory(string?[] roots) =>
        roots.Where(root => !string.IsNullOrEmpty(root))
            .SelectMany(root => new[] { root!, Path.Combine(root!, "data", "things", "860") })
            .FirstOrDefault(dir => File.Exists(Path.Combine(dir, "Tibia.dat")) && File.Exists(Path.Combine(dir, "Tibia.spr")));

    public static ThingSpriteAtlas Load(string dir)
    {
        var atlas = new ThingSpriteAtlas(File.ReadAllBytes(Path.Combine(dir, "Tibia.spr")));
        using var reader = new BinaryReader(File.OpenRead(Path.Combine(dir, "Tibia.dat")));
        reader.ReadUInt32();
        // The header fields read and discarded here are skipped only to reach the first entry;
        // item and outfit counts are the highest ids, not entry counts.
        int itemCount = reader.ReadUInt16(), outfitCount = reader.ReadUInt16();
        reader.ReadUInt16();
        reader.ReadUInt16();
        // Items are numbered from 100 and outfits from 1, and both loops must run in this order
        // because entries follow each other in the stream with no index.
        for (var id = 100; id <= itemCount; id++) atlas.items[id] = ReadThing(reader);
        for (var id = 1; id <= outfitCount; id++) atlas.outfits[id] = ReadThing(reader);
        return atlas;
    }

    static Thing ReadThing(BinaryReader reader)
    {
        for (var flag = reader.ReadByte(); flag != 0xFF; flag = reader.ReadByte())
        {
            switch (flag)
            {
                // Flags below 0x20 that are not listed carry no payload and only the flag byte is
                // consumed.
                case 0x00 or 0x08 or 0x09 or 0x19 or 0x1C or 0x1D: reader.ReadUInt16(); break; // ground speed, writable, elevation, minimap, lens help
                case 0x15 or 0x18: reader.ReadUInt32(); break; // light, displacement
                case > 0x1F: throw new InvalidDataException($"Nieznany atrybut Tibia.dat 0x{flag:X2}");
            }
        }
        int width = reader.ReadByte(), height = reader.ReadByte();
        // Multi-tile things have one extra byte here that is read and not used.
        if (width > 1 || height > 1) reader.ReadByte();
        int layers = reader.ReadByte(), px = reader.ReadByte(), py = reader.ReadByte(), pz = reader.ReadByte(), phases = reader.ReadByte();
        // The table holds one sprite id per tile for every layer, pattern and animation frame; a
        // 2×2 thing with 2 layers, 4 X patterns and nothing else has 2·2·2·4 = 32 ids.
        var sprites = new ushort[width * height * layers * px * py * pz * phases];
        for (var i = 0; i < sprites.Length; i++) sprites[i] = reader.ReadUInt16();
        return new Thing(width, height, layers, px, py, pz, phases, sprites);
    }

    /// <summary>
    /// An outfit counts as present only when at least one of its sprite ids is non-zero.
    /// </summary>
    public bool HasCreature(int lookType) => outfits.TryGetValue(lookType, out var thing) && thing.Sprites.Any(id => id != 0);

    public byte[]? ItemPng(int clientId) =>
        items.TryGetValue(clientId, out var thing) ? Png(thing.Width * 32, thing.Height * 32, Draw(thing, 0, 0, 0)) : null;

    /// <summary>Stwór zwrócony na południe: warstwa 0, maska kolorów (warstwa 1) i dodatki z wzoru Y.</summary>
    public byte[]? CreaturePng(int lookType, int head, int body, int legs, int feet, int addons)
    {
        if (!outfits.TryGetValue(lookType, out var thing)) return null;
        // Things with more than two X patterns use column 2; otherwise column 0 is drawn.
        var x = thing.PatternX > 2 ? 2 : 0;
        var pixels = Draw(thing, 0, x, 0);
        if (thing.Layers > 1)
        {
            var mask = Draw(thing, 1, x, 0);
            uint[] colors = [OutfitColor(head), OutfitColor(body), OutfitColor(legs), OutfitColor(feet)];
            for (var i = 0; i < pixels.Length; i += 4)
            {
                if (mask[i + 3] == 0) continue;
                var (r, g, b) = (mask[i], mask[i + 1], mask[i + 2]);
                // Mask colours choose the palette entry: yellow (red and green, no blue) is head,
                // pure red body, pure green legs, pure blue feet; any other mixed colour is left
                // untinted.
                var part = r > 0 && g > 0 && b == 0 ? 0 : r > 0 && g == 0 && b == 0 ? 1 : g > 0 && r == 0 && b == 0 ? 2 : b > 0 && r == 0 && g == 0 ? 3 : -1;
                if (part < 0) continue;
                // Each channel is scaled by the matching byte of the palette colour, shifted 16
                // for red, 8 for green and 0 for blue; a base value of 200 with a palette byte of
                // 128 becomes 200·128/255 = 100.
                for (var c = 0; c < 3; c++) pixels[i + c] = (byte)(pixels[i + c] * ((colors[part] >> (16 - 8 * c)) & 0xFF) / 255);
            }
        }
        for (var addon = 1; addon <= 2; addon++)
        {
            // Bits 1 and 2 of addons pick Y rows 1 and 2; addons = 3 draws both, and a row is
            // skipped if the outfit has no such Y pattern.
            if ((addons & addon) == 0 || thing.PatternY <= addon) continue;
            var extra = Draw(thing, 0, x, addon);
            for (var i = 0; i < pixels.Length; i += 4)
                if (extra[i + 3] != 0) Array.Copy(extra, i, pixels, i, 4);
        }
        return Png(thing.Width * 32, thing.Height * 32, pixels);
    }

    /// <summary>RGBA wszystkich kafli 32×32 jednej warstwy, klatka 0; kafel (0,0) leży w prawym dolnym rogu.</summary>
    byte[] Draw(Thing thing, int layer, int x, int y)
    {
        int width = thing.Width * 32, height = thing.Height * 32;
        var pixels = new byte[width * height * 4];
        for (var h = 0; h < thing.Height; h++)
        for (var w = 0; w < thing.Width; w++)
        {
            // Ids are laid out with width fastest, then height, layer, X and Y; Z and frame are
            // left at 0. For a 2×2 thing with 2 layers and 4 X patterns, layer 1, X 2, Y 0, h 0, w
            // 1 gives ((((0·4+2)·2+1)·2+0)·2)+1 = 21.
            var index = ((((y * thing.PatternX + x) * thing.Layers + layer) * thing.Height + h) * thing.Width) + w;
            // Tiles are mirrored into place, so w = 0, h = 0 lands at the bottom-right and higher
            // indexes move left and up.
            Sprite(thing.Sprites[index], pixels, width, (thing.Width - 1 - w) * 32, (thing.Height - 1 - h) * 32);
        }
        return pixels;
    }

    /// <summary>Dekoduje sprite z Tibia.spr: kolor przezroczysty, rozmiar, potem pary (przezroczyste, kolorowe RGB).</summary>
    void Sprite(int id, byte[] pixels, int stride, int left, int top)
    {
        var count = BinaryPrimitives.ReadUInt16LittleEndian(spr.AsSpan(4));
        // Id 0 and ids above the count stored at offset 4 draw nothing, leaving those pixels fully
        // transparent.
        if (id == 0 || id > count) return;
        var offset = (int)BinaryPrimitives.ReadUInt32LittleEndian(spr.AsSpan(6 + (id - 1) * 4));
        if (offset == 0) return;
        // The two bytes after the three colour bytes give the pixel data length, and that data
        // starts right after them.
        var end = offset + 5 + BinaryPrimitives.ReadUInt16LittleEndian(spr.AsSpan(offset + 3));
        var position = offset + 5;
        var pixel = 0;
        while (position < end && pixel < 1024)
        {
            // Transparent runs only advance the pixel counter, so skipped pixels keep whatever the
            // buffer already held, which is zero in a fresh buffer.
            pixel += BinaryPrimitives.ReadUInt16LittleEndian(spr.AsSpan(position));
            int colored = BinaryPrimitives.ReadUInt16LittleEndian(spr.AsSpan(position + 2));
            position += 4;
            for (var i = 0; i < colored && pixel < 1024; i++, pixel++, position += 3)
            {
                // Pixel n of the 32×32 tile sits at row n / 32 and column n % 32 inside the tile,
                // shifted by the tile's left and top offsets in the full image.
                var target = ((top + pixel / 32) * stride + left + pixel % 32) * 4;
                pixels[target] = spr[position];
                pixels[target + 1] = spr[position + 1];
                pixels[target + 2] = spr[position + 2];
                pixels[target + 3] = 255;
            }
        }
    }

    /// <summary>Paleta strojów Tibii (19 odcieni × 7 nasyceń/jasności); 0 to biel.</summary>
    static uint OutfitColor(int color)
    {
        // Out-of-range indexes are treated as 0, which gives white.
        if (color < 0 || color >= 19 * 7) color = 0;
        double hue = 0, saturation = 0, intensity;
        // Column 0 of each row is a grey step: index 0 gives intensity 1 (white), index 19 gives 1
        // − 1/7 ≈ 0.857, which becomes 218 per channel.
        if (color % 19 == 0) intensity = 1 - color / 19d / 7d;
        else
        {
            hue = color % 19 / 18d;
            (saturation, intensity) = (color / 19) switch
            {
                0 => (0.25, 1.0), 1 => (0.25, 0.75), 2 => (0.5, 0.75), 3 => (0.667, 0.75), 4 => (1.0, 1.0), 5 => (1.0, 0.75), _ => (1.0, 0.5)
            };
        }
        if (saturation == 0) return (uint)(intensity * 255) * 0x010101u;
        var low = intensity * (1 - saturation);
        var sector = hue * 6;
        // Standard HSV to RGB with hue in sixths; index 1 has hue 1/18, saturation 0.25 and
        // intensity 1, so low = 0.75, sector ≈ 0.333 and the result is 255, 212, 191.
        var (r, g, b) = sector switch
        {
            < 1 => (intensity, low + (intensity - low) * sector, low),
            < 2 => (intensity - (intensity - low) * (sector - 1), intensity, low),
            < 3 => (low, intensity, low + (intensity - low) * (sector - 2)),
            < 4 => (low, intensity - (intensity - low) * (sector - 3), intensity),
            < 5 => (low + (intensity - low) * (sector - 4), low, intensity),
            _ => (intensity, low, intensity - (intensity - low) * (sector - 5))
        };
        return (uint)(r * 255) << 16 | (uint)(g * 255) << 8 | (uint)(b * 255);
    }

    /// <summary>PNG RGBA 8 bit, filtr 0 w każdym wierszu.</summary>
    static byte[] Png(int width, int height, byte[] rgba)
    {
        var raw = new MemoryStream();
        // The zlib stream must be disposed before raw is read so that its compressed data is
        // flushed; leaveOpen keeps raw usable afterwards.
        using (var zlib = new ZLibStream(raw, CompressionLevel.Optimal, leaveOpen: true))
            for (var row = 0; row < height; row++)
            {
                zlib.WriteByte(0);
                zlib.Write(rgba, row * width * 4, width * 4);
            }
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        // Bit depth 8 and colour type 6 (RGBA); compression, filter and interlace bytes stay 0.
        header[8] = 8;
        header[9] = 6;
        var png = new MemoryStream();
        png.Write(ApngFrames.Signature);
        png.Write(ApngFrames.Chunk("IHDR", header));
        png.Write(ApngFrames.Chunk("IDAT", raw.ToArray()));
        png.Write(ApngFrames.Chunk("IEND", []));
        return png.ToArray();
    }
}
