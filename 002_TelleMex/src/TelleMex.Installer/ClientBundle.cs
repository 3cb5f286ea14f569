/*
 * Reads a client payload appended to the installer executable and unpacks it into a directory.
 * TryOpen finds where the payload ends with PayloadEnd, reads a fixed 16-byte footer and the JSON
 * index just before it, verifies the signed manifest with the given public key, and checks that
 * every manifest file has an in-range object of the same size. ExtractAsync then copies each
 * object out of the executable by its absolute offset, hashing while it writes, and records the
 * verified manifest and signature last. TryOpen returns null when there is no payload and throws
 * when the payload is malformed.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.Installer;

/// <summary>
/// Client embedded in the installer executable.  The payload sits after the
/// PE image and before an Authenticode certificate table, if one is present.
/// </summary>
public sealed class ClientBundle
{
    /// <summary>
    /// Compared against the last 8 bytes of the footer; the first 8 bytes hold the index length.
    /// </summary>
    private static readonly byte[] Magic = "VELORAC1"u8.ToArray();
    private readonly string path;
    /// <summary>
    /// Index entries keyed by lowercase SHA-256 hex, so lookups by a manifest hash ignore case.
    /// </summary>
    private readonly Dictionary<string, Entry> objects;
    public VerifiedRelease Release { get; }
    /// <summary>
    /// Progress total; files skipped because they already match still add to done, so done can
    /// reach this value.
    /// </summary>
    public long TotalBytes => Release.Manifest.Files.Sum(f => f.Size);

    private ClientBundle(string path, VerifiedRelease release, Dictionary<string, Entry> objects)
    { this.path = path; Release = release; this.objects = objects; }

    public static ClientBundle? TryOpen(string exe, string publicKey)
    {
        using FileStream file = File.OpenRead(exe);
        long end = PayloadEnd(file);
        if (end < 16) return null;
        byte[] footer = new byte[16]; file.Position = end - 16; file.ReadExactly(footer);
        if (!footer.AsSpan(8).SequenceEqual(Magic)) return null;
        long length = BitConverter.ToInt64(footer, 0);
        // Caps the index at 16 MiB and keeps it inside the region before the footer.
        if (length <= 0 || length > 16 * 1024 * 1024 || length > end - 16)
            throw new InvalidDataException("Uszkodzony indeks klienta w instalatorze");
        byte[] indexBytes = new byte[length]; file.Position = end - 16 - length; file.ReadExactly(indexBytes);
        Index index = JsonSerializer.Deserialize<Index>(indexBytes, ManifestSecurity.Json)
            ?? throw new InvalidDataException("Brak indeksu klienta");
        VerifiedRelease release = ManifestSecurity.Verify(Convert.FromBase64String(index.Manifest), Convert.FromBase64String(index.Signature), publicKey);
        // Objects must end before the index starts; their offsets are absolute positions in the
        // executable.
        long limit = end - 16 - length;
        foreach (Entry item in index.Objects)
            if (item.Offset < 0 || item.Size < 0 || item.Offset + item.Size > limit)
                throw new InvalidDataException("Nieprawidlowy zakres pliku klienta");
        // ToDictionary throws if two entries share a hash, including hashes that differ only by
        // case.
        var objects = index.Objects.ToDictionary(o => o.Sha256.ToLowerInvariant());
        foreach (ReleaseFile manifestFile in release.Manifest.Files)
            if (!objects.TryGetValue(manifestFile.Sha256.ToLowerInvariant(), out Entry? item) || item.Size != manifestFile.Size)
                throw new InvalidDataException("Instalator nie zawiera pliku " + manifestFile.Path);
        return new ClientBundle(exe, release, objects);
    }

    public async Task ExtractAsync(string root, IProgress<(long Done, long Total, string Label)>? progress, CancellationToken ct)
    {
        root = Path.GetFullPath(root); Directory.CreateDirectory(root);
        long done = 0, total = TotalBytes; byte[] buffer = new byte[1024 * 1024];
        await using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, true);
        foreach (ReleaseFile file in Release.Manifest.Files)
        {
            ct.ThrowIfCancellationRequested(); string target = ManifestSecurity.Target(root, file.Path);
            if (await ManifestSecurity.MatchesAsync(target, file, ct)) { done += file.Size; progress?.Report((done, total, file.Path)); continue; }
            // Writing to a sibling temp file leaves an existing target untouched until the hash
            // has been checked.
            Directory.CreateDirectory(Path.GetDirectoryName(target)!); string temp = target + ".dalsavik-new";
            Entry entry = objects[file.Sha256.ToLowerInvariant()];
            try
            {
                using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, true))
                {
                    source.Position = entry.Offset; long left = entry.Size;
                    while (left > 0)
                    {
                        int read = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, left)), ct);
                        if (read == 0) throw new EndOfStreamException("Instalator jest niekompletny");
                        sha.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), ct);
                        left -= read; done += read; progress?.Report((done, total, file.Path));
                    }
                }
                // The hash covers exactly the bytes written, so on a mismatch the finally block
                // removes the temp file.
                if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase))
                    throw new CryptographicException("Bledna suma SHA256: " + file.Path);
                File.Move(temp, target, true);
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
        // Reached only after every file was matched or extracted, so a cancelled or failed run
        // leaves any earlier metadata in place.
        string meta = Path.Combine(root, ".dalsavik"); Directory.CreateDirectory(meta);
        Atomic(Path.Combine(meta, "manifest.json"), Release.Bytes); Atomic(Path.Combine(meta, "manifest.sig"), Release.Signature);
    }
    private static void Atomic(string target, byte[] bytes) { string temp = target + ".new"; File.WriteAllBytes(temp, bytes); File.Move(temp, target, true); }

    // A signed PE keeps its certificate table as the final byte range.  Trust
    // that extent as the payload end only when it ends at the real EOF.
    private static long PayloadEnd(FileStream file)
    {
        try
        {
            using var reader = new BinaryReader(file, Encoding.UTF8, true);
            // Offset 60 holds e_lfanew, the position of the PE signature.
            file.Position = 60; int coff = reader.ReadInt32(); file.Position = coff;
            if (reader.ReadUInt32() != 0x00004550) return file.Length;
            file.Position = coff + 24; ushort magic = reader.ReadUInt16();
            // Data directories start 112 bytes into a PE32+ optional header (magic 0x20B) and 96
            // bytes into a PE32 one; for example, a PE32 header at 0x80 puts them at 248, and the
            // certificate entry, the fifth directory, 32 bytes further at 280.
            long optional = coff + 24 + (magic == 0x20B ? 112 : 96);
            file.Position = optional + 32; uint certificateOffset = reader.ReadUInt32();
            uint certificateSize = reader.ReadUInt32();
            return certificateOffset > 0 && certificateSize > 0 && certificateOffset + certificateSize == file.Length
                ? certificateOffset : file.Length;
        }
        catch (EndOfStreamException) { return file.Length; }
    }

    private sealed record Index(string Manifest, string Signature, List<Entry> Objects);
    /// <summary>
    /// Offset and Size give one stored object's absolute byte range within the executable.
    /// </summary>
    public sealed record Entry(string Sha256, long Offset, long Size);
}
