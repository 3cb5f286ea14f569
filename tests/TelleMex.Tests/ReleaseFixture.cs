/*
 * Provides in-memory HTTP and a signed release for the updater tests. FakeServer is an
 * HttpMessageHandler that answers from a map of paths to bytes, tries an optional Api hook first,
 * and records every request. ReleaseFixture creates an RSA key and a temporary folder. Publish
 * writes content-addressed objects, a manifest and its signature into the server's map, and
 * Updater builds a ClientUpdater over that server. Publishing again replaces the manifest and
 * signature but keeps earlier objects.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using TelleMex.Core;

namespace TelleMex.Tests;

/// <summary>Serves fixed paths from memory, with Range support, and records each request.</summary>
public sealed class FakeServer : HttpMessageHandler
{
    /// <summary>
    /// Keys are absolute request paths such as /client/manifest.json.
    /// </summary>
    public Dictionary<string, byte[]> Files { get; } = new();
    /// <summary>
    /// When the hook returns null, the request falls back to Files.
    /// </summary>
    public Func<HttpRequestMessage, string, HttpResponseMessage?>? Api { get; set; }
    public List<(HttpRequestMessage Request, string Body)> Requests { get; } = new();

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before anything else so it can be recorded with the request.
        string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Locked because the updater may send requests in parallel.
        lock (Requests) Requests.Add((request, body));
        if (Api?.Invoke(request, body) is { } answer) return answer;
        if (!Files.TryGetValue(request.RequestUri!.AbsolutePath, out var bytes)) return new HttpResponseMessage(HttpStatusCode.NotFound);
        // Only the first range that has a start is honoured, and a range without an end runs to
        // the last byte. For a 10-byte object and bytes=4-, to is 9, bytes 4 to 9 are sent, and
        // Content-Range reads bytes 4-9/10. A range without a start falls through to the full 200
        // reply.
        if (request.Headers.Range?.Ranges.FirstOrDefault() is { From: { } from } range)
        {
            long to = range.To ?? bytes.Length - 1;
            var partial = new HttpResponseMessage(HttpStatusCode.PartialContent) { Content = new ByteArrayContent(bytes[(int)from..(int)(to + 1)]) };
            partial.Content.Headers.ContentRange = new ContentRangeHeaderValue(from, to, bytes.Length);
            return partial;
        }
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) };
    }

    public static HttpResponseMessage Json(object value, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };
}

/// <summary>A client release signed with a key made for the test, published on a <see cref="FakeServer"/> under /client/.</summary>
public sealed class ReleaseFixture : IDisposable
{
    /// <summary>
    /// Each fixture gets a new 2048-bit key, so a signature made in another test does not verify
    /// here.
    /// </summary>
    public RSA Key { get; } = RSA.Create(2048);
    public string PublicPem => Key.ExportSubjectPublicKeyInfoPem();
    public FakeServer Server { get; } = new();
    public string Root { get; } = Directory.CreateTempSubdirectory("tellemex-").FullName;
    public string ClientDir => Path.Combine(Root, "client");
    /// <summary>
    /// The host is never contacted, because requests go to the FakeServer handler.
    /// </summary>
    public static Uri Base { get; } = new("http://127.0.0.1/client/");

    public static string Sha(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

    public byte[] Publish(string version, IDictionary<string, string> files, string executable = "game.exe",
        List<ObsoleteRule>? obsolete = null, RSA? signer = null)
    {
        var entries = new List<ReleaseFile>();
        // Files with identical content share one object, since the object path is their SHA-256.
        foreach (var (path, text) in files)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            entries.Add(new ReleaseFile(path, bytes.Length, Sha(bytes)));
            Server.Files["/client/objects/" + Sha(bytes)] = bytes;
        }
        var manifest = new ReleaseManifest(1, version, "0.1.0", executable, "127.0.0.1", 7171, 7172, 860, entries, Obsolete: obsolete);
        // The bytes served are exactly the bytes signed, so any later change to manifest.json
        // breaks the signature.
        byte[] raw = JsonSerializer.SerializeToUtf8Bytes(manifest, ManifestSecurity.Json);
        Server.Files["/client/manifest.json"] = raw;
        // signer lets a test sign with a key other than the one the updater trusts.
        Server.Files["/client/manifest.sig"] = (signer ?? Key).SignData(raw, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return raw;
    }

    /// <summary>
    /// Each call makes a fresh updater over the same folder and server, so state carries over only
    /// through the disk.
    /// </summary>
    public ClientUpdater Updater() => new(ClientDir, new ReleaseClient(Base, PublicPem, Server), PublicPem);

    public void Dispose()
    {
        Key.Dispose();
        // A delete that fails with IOException is ignored and leaves the folder behind.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
