using System.Text;

namespace TelleMex.Core;

/// <summary>
/// Splits an APNG (animated PNG) into separate PNG frames.
/// </summary>
public static class ApngFrames
{
    internal static readonly byte[] Signature =
    [
        0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A,
    ];

    /// <summary>True when the first 8 bytes are the PNG signature; this alone does not tell an APNG.</summary>
    public static bool IsPng(ReadOnlySpan<byte> data) =>
        data.Length >= Signature.Length && data.StartsWith(Signature);

    /// <summary>
    /// Splits <paramref name="data"/> into frames; not a PNG gives an empty list.
    /// A plain PNG without <c>fcTL</c> comes back as one frame. A broken chunk
    /// gives the frames read up to it.
    /// </summary>
    public static IReadOnlyList<Frame> Split(byte[] data)
    {
        if (!IsPng(data)) return Array.Empty<Frame>();

        byte[]? ihdr = null;
        byte[]? frameControl = null;
        var parts = new List<byte[]>();
        var frames = new List<Frame>();

        void Flush()
        {
            // Without IHDR or data no frame is made, and the parts are dropped either way.
            if (ihdr is null || parts.Count == 0)
            {
                parts.Clear();
                return;
            }

            var idat = Concat(parts);
            parts.Clear();

            // When the fcTL size is sound, build an IHDR whose width and height
            // are rewritten to that frame's size.
            var frameIhdr = ihdr;
            var delayMs = 100;
            var dispose = 0;
            var blend = 0;
            int x = 0, y = 0;
            int canvasWidth = ReadU32(ihdr, 0), canvasHeight = ReadU32(ihdr, 4);
            int width = canvasWidth, height = canvasHeight;

            // A payload shorter than 26 bytes keeps the defaults: 100 ms, placed at 0,0, canvas
            // size.
            if (frameControl is not null && frameControl.Length >= 26)
            {
                var frameWidth = ReadU32(frameControl, 4);
                var frameHeight = ReadU32(frameControl, 8);
                // A size that is zero, negative or over 4096 keeps the canvas size but still reads
                // the offset, delay and ops.
                if (frameWidth > 0 && frameHeight > 0 && frameWidth <= 4096 && frameHeight <= 4096)
                {
                    // The small PNG built from IHDR and IDAT is the frame itself, so
                    // the IHDR width/height must always match the frame's own size.
                    width = frameWidth; height = frameHeight;
                    // The clone keeps the shared ihdr at canvas size for the frames that follow.
                    frameIhdr = (byte[])ihdr.Clone();
                    WriteU32(frameIhdr, 0, width);
                    WriteU32(frameIhdr, 4, height);
                }
                x = ReadU32(frameControl, 12);
                y = ReadU32(frameControl, 16);
                var delayNum = ReadU16(frameControl, 20);
                var delayDen = ReadU16(frameControl, 22);
                if (delayDen == 0) delayDen = 100;
                // A zero denominator counts as 100, so 1/10 gives 100 ms and 5/0 gives 50 ms. The
                // result never drops below 20 ms, so 0/100 gives 20.
                delayMs = Math.Max(20, (int)Math.Round(delayNum * 1000.0 / delayDen));
                dispose = frameControl[24];
                blend = frameControl[25];
            }

            frames.Add(new Frame(
                Build(frameIhdr!, idat),
                delayMs, x, y, width, height, canvasWidth, canvasHeight, dispose, blend));
        }

        var offset = Signature.Length;
        while (offset + 12 <= data.Length)
        {
            var length = ReadU32(data, offset);
            // ReadU32 returns int, so a length with the top bit set comes back negative. The long
            // cast keeps the end check from overflowing.
            if (length < 0 || offset + 12 + (long)length > data.Length) break;
            var kind = Encoding.ASCII.GetString(data, offset + 4, 4);
            var payloadStart = offset + 8;
            var payload = data[payloadStart..(payloadStart + length)];
            // The CRC is skipped, not checked.
            offset = payloadStart + length + 4; // + CRC

            switch (kind)
            {
                case "IHDR":
                    ihdr = payload;
                    break;
                case "fcTL":
                    // Parts gathered so far belong to the previous fcTL, so they must be flushed
                    // before frameControl is replaced. An fcTL that comes before any data only
                    // sets the control.
                    if (parts.Count > 0) Flush();
                    frameControl = payload;
                    break;
                case "IDAT":
                    parts.Add(payload);
                    break;
                case "fdAT":
                    // An fdAT of 4 bytes or fewer has no image data after its sequence number.
                    if (payload.Length <= 4) break;
                    // The first 4 bytes of fdAT are the sequence number.
                    parts.Add(payload[4..]);
                    break;
                case "IEND":
                    Flush();
                    return frames;
            }
        }
        // Data that ends without IEND still turns its last gathered parts into a frame.
        if (parts.Count > 0) Flush();
        return frames;
    }

    private static byte[] Build(byte[] ihdr, byte[] idat)
    {
        var iend = Chunk("IEND", []);
        var ihdrChunk = Chunk("IHDR", ihdr);
        var idatChunk = Chunk("IDAT", idat);
        var result = new byte[Signature.Length + ihdrChunk.Length + idatChunk.Length + iend.Length];
        Signature.CopyTo(result, 0);
        ihdrChunk.CopyTo(result, Signature.Length);
        idatChunk.CopyTo(result, Signature.Length + ihdrChunk.Length);
        iend.CopyTo(result, Signature.Length + ihdrChunk.Length + idatChunk.Length);
        return result;
    }

    internal static byte[] Chunk(string type, byte[] payload)
    {
        var typeBytes = Encoding.ASCII.GetBytes(type);
        var chunk = new byte[12 + payload.Length];
        WriteU32(chunk, 0, payload.Length);
        typeBytes.CopyTo(chunk, 4);
        payload.CopyTo(chunk, 8);
        WriteU32(chunk, 8 + payload.Length, Crc(typeBytes, payload));
        return chunk;
    }

    private static byte[] Concat(List<byte[]> parts)
    {
        var total = 0;
        foreach (var part in parts) total += part.Length;
        var result = new byte[total];
        var index = 0;
        foreach (var part in parts)
        {
            part.CopyTo(result, index);
            index += part.Length;
        }
        return result;
    }

    /// <summary>
    /// This is CRC-32 over the type and payload only, as PNG stores it.
    /// </summary>
    private static uint Crc(byte[] type, byte[] payload)
    {
        uint crc = 0xFFFF_FFFF;
        void Feed(byte b)
        {
            crc ^= b;
            for (var i = 0; i < 8; i++)
                crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB8_8320 : crc >> 1;
        }
        foreach (var b in type) Feed(b);
        foreach (var b in payload) Feed(b);
        return crc ^ 0xFFFF_FFFF;
    }

    /// <summary>
    /// Big-endian; values of 2^31 and above come out negative.
    /// </summary>
    private static int ReadU32(byte[] data, int offset) =>
        (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];

    private static int ReadU16(byte[] data, int offset) =>
        (data[offset] << 8) | data[offset + 1];

    private static void WriteU32(byte[] data, int offset, int value)
    {
        data[offset] = (byte)(value >> 24);
        data[offset + 1] = (byte)(value >> 16);
        data[offset + 2] = (byte)(value >> 8);
        data[offset + 3] = (byte)value;
    }

    /// <summary>
    /// The cast keeps the bit pattern, so the written bytes are the same.
    /// </summary>
    private static void WriteU32(byte[] data, int offset, uint value) =>
        WriteU32(data, offset, (int)value);

    /// <summary>
    /// One split frame and the least it needs to be drawn.
    /// Png is the small PNG built from IHDR and IDAT;
    /// X / Y / Width / Height place that PNG on the canvas.
    /// CanvasWidth / CanvasHeight are the whole APNG's canvas, Dispose is
    /// how the canvas is restored after this frame (0 none / 1 clear to
    /// transparent / 2 back to the previous canvas), Blend is replace or
    /// composite (0 replace / 1 source over).
    /// </summary>
    public sealed record Frame(
        byte[] Png,
        int DelayMs,
        int X = 0,
        int Y = 0,
        int Width = 0,
        int Height = 0,
        int CanvasWidth = 0,
        int CanvasHeight = 0,
        int Dispose = 0,
        int Blend = 0)
    {
    }
}
