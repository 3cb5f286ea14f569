/*
 * Downloads a signed release manifest and the hash-named objects it lists over HTTP(S), and checks
 * each one against its SHA-256 before placing it in a local cache. FetchAsync reads the manifest
 * and its signature through GetBoundedAsync, which caps size and time, then passes both to
 * ManifestSecurity.Verify with the configured public key. DownloadAsync maps one ReleaseFile to a
 * cache path named by its hash. It reuses a finished blob, resumes a ".part" file with a Range
 * request, or sends large fresh files to DownloadChunkedAsync, which fetches ranged chunks in
 * parallel. Both download paths write to a temporary file and rename it to the final name only
 * after the hash matches.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;

namespace TelleMex.Core;

/// <summary>
/// A single HttpClient serves every request this instance makes and is disposed with it. The three
/// tunables are read when each download starts.
/// </summary>
public sealed class ReleaseClient : IDisposable
{
    private readonly HttpClient http;
    private readonly Uri root;
    private readonly string key;
    /// <summary>
    /// Upper bound on parallel chunk workers; a value of 1 or less turns off the chunked path.
    /// </summary>
    public int Connections { get; set; } = 12;
    /// <summary>
    /// Bytes per Range request in chunked mode. A 20 MiB file with 8 MiB chunks splits into 8, 8
    /// and 4 MiB.
    /// </summary>
    public long ChunkSize { get; set; } = 8 * 1024 * 1024;
    /// <summary>
    /// Files smaller than this are always fetched as one stream, even when they span several
    /// chunks.
    /// </summary>
    public long ParallelThreshold { get; set; } = 16 * 1024 * 1024;
    public ReleaseClient(Uri root, string publicKey, HttpMessageHandler? handler = null)
    {
        if (root.Scheme != "https" && root.Scheme != "http") throw new ArgumentException("HTTP/HTTPS wymagane");
        // The trailing slash makes relative names such as "manifest.json" resolve beneath the root
        // instead of replacing its last path segment.
        this.root = new(root.AbsoluteUri.TrimEnd('/') + "/");
        key = publicKey;
        // A caller-supplied handler is used as is, so PinnedTls and these settings are skipped.
        // Without decompression, the byte counts and Range offsets refer to the raw object that is
        // hashed.
        http = new(handler ?? PinnedTls.Apply(new SocketsHttpHandler
        {
            AllowAutoRedirect = false,
            MaxConnectionsPerServer = 32,
            PooledConnectionIdleTimeout = TimeSpan.FromSeconds(30),
            ConnectTimeout = TimeSpan.FromSeconds(15),
            AutomaticDecompression = DecompressionMethods.None
        }))
        {
            Timeout = TimeSpan.FromMinutes(30)
        };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelleMex/0.1.0");
    }
    public async Task<VerifiedRelease> FetchAsync(CancellationToken ct = default)
    {
        // The manifest is capped at 16 MiB and the signature at 8 KiB. Both are fetched before
        // verification, and Verify's result is returned unchanged.
        var bytes = await GetBoundedAsync(new(root, "manifest.json"), 16 * 1024 * 1024, ct);
        var sig = await GetBoundedAsync(new(root, "manifest.sig"), 8192, ct);
        return ManifestSecurity.Verify(bytes, sig, key);
    }
    public async Task<byte[]> GetBoundedAsync(Uri url, int limit, CancellationToken ct)
    {
        // The linked source adds a 20-second total budget on top of the caller's token, covering
        // both headers and body.
        using var budget = CancellationTokenSource.CreateLinkedTokenSource(ct);
        budget.CancelAfter(TimeSpan.FromSeconds(20));
        ct = budget.Token;
        using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        using var output = new MemoryStream();
        var buffer = new byte[32 * 1024];
        while (true)
        {
            var read = await stream.ReadAsync(buffer, ct);
            if (read == 0) break;
            // The check runs before the write, so a body of exactly limit bytes passes. With limit
            // 8192, 8000 bytes held and 200 more read, the total of 8200 throws.
            if (output.Length + read > limit) throw new InvalidDataException("Odpowiedz serwera za duza");
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }
    public async Task<string> DownloadAsync(ReleaseFile entry, string cache, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(cache);
        // The name comes only from the lowercased hash, so identical content listed under
        // different paths shares one blob.
        var final = Path.Combine(cache, entry.Sha256.ToLowerInvariant() + ".blob");
        if (await ManifestSecurity.MatchesAsync(final, entry, ct))
            return final;
        var part = final + ".part";
        var has = File.Exists(part) ? new FileInfo(part).Length : 0L;
        // A partial file longer than the manifest size cannot be resumed and is discarded.
        if (has > entry.Size) { File.Delete(part); has = 0; }
        // A partial file of full length is verified and promoted. If its hash is wrong, it is
        // deleted and the download restarts from zero.
        if (has == entry.Size && has > 0)
        {
            if (await ManifestSecurity.MatchesAsync(part, entry, ct))
            {
                File.Move(part, final, true);
                return final;
            }
            File.Delete(part);
            has = 0;
        }

        var url = new Uri(root, "objects/" + entry.Sha256.ToLowerInvariant());
        // The chunked path runs only on a fresh start with more than one connection and more than
        // one chunk. If the server ignores Range, the chunk state is removed and the code falls
        // back to a single stream from zero.
        if (has == 0 && Connections > 1 && entry.Size >= ParallelThreshold && entry.Size > ChunkSize)
        {
            try { return await DownloadChunkedAsync(entry, url, final, progress, ct); }
            catch (RangeNotSupportedException) { DeleteChunked(final); }
        }
        using var request = new HttpRequestMessage(HttpMethod.Get, url);
        if (has > 0) request.Headers.Range = new RangeHeaderValue(has, null);
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();
        // A 206 response must begin exactly at the resume offset. Any other success status, such
        // as a full 200 body, resets has to 0 so the file is recreated instead of appended.
        if (has > 0 && response.StatusCode == HttpStatusCode.PartialContent)
        {
            if (response.Content.Headers.ContentRange?.From != has)
                throw new InvalidDataException("Nieprawidlowa pozycja wznowienia");
        }
        else has = 0;
        var watch = Stopwatch.StartNew();
        var startBytes = has;
        long lastReport = 0;
        progress?.Report(new("Pobieranie " + entry.Path, entry.Size == 0 ? 100 : has * 100.0 / entry.Size, has, entry.Size, 0, 0, 0));
        await using var input = await response.Content.ReadAsStreamAsync(ct);
        await using (var output = new FileStream(part, has > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 128 * 1024, true))
        {
            var buffer = new byte[128 * 1024];
            var written = has;
            while (true)
            {
                // The 45-second limit applies to each read, so a stalled connection fails while a
                // slow but steady one keeps going.
                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                readTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                var count = await input.ReadAsync(buffer, readTimeout.Token);
                if (count == 0) break;
                written += count;
                // This aborts before the excess is written, so the partial file never grows past
                // the manifest size.
                if (written > entry.Size) throw new InvalidDataException("Plik wiekszy niz manifest");
                await output.WriteAsync(buffer.AsMemory(0, count), ct);
                // Progress is throttled to one report per 150 ms, plus a final one at completion.
                // Speed counts only bytes fetched during this call.
                if (watch.ElapsedMilliseconds - lastReport >= 150 || written == entry.Size)
                {
                    lastReport = watch.ElapsedMilliseconds;
                    progress?.Report(new("Pobieranie " + entry.Path, entry.Size == 0 ? 100 : written * 100.0 / entry.Size, written, entry.Size,
                        (written - startBytes) / Math.Max(0.001, watch.Elapsed.TotalSeconds), 0, 0));
                }
            }
        }
        // If the hash does not match, the partial file is deleted so the next attempt starts
        // clean.
        if (!await ManifestSecurity.MatchesAsync(part, entry, ct))
        {
            File.Delete(part);
            throw new CryptographicException("Bledna suma SHA256: " + entry.Path);
        }
        File.Move(part, final, true);
        return final;
    }
    /// <summary>
    /// Signals that the server answered a Range request with a full body. It is excluded from the
    /// retry filter so it reaches DownloadAsync at once.
    /// </summary>
    private sealed class RangeNotSupportedException : Exception
    {
        public RangeNotSupportedException() : base("Serwer nie obsluguje zapytan Range") { }
    }
    private static void DeleteChunked(string final)
    {
        foreach (var path in new[] { final + ".chunks", final + ".chunks.done" })
            if (File.Exists(path)) File.Delete(path);
    }
    private async Task<string> DownloadChunkedAsync(ReleaseFile entry, Uri url, string final, IProgress<UpdateProgress>? progress, CancellationToken ct)
    {
        var chunksFile = final + ".chunks";
        var doneFile = chunksFile + ".done";
        var chunk = ChunkSize;
        // Ceiling division, so the remainder gets its own shorter chunk.
        var count = (int)((entry.Size + chunk - 1) / chunk);
        var done = new bool[count];
        // Completed chunks are reused only if both state files exist and the data file already has
        // full size. Log lines that are not valid chunk indexes are ignored.
        if (File.Exists(chunksFile) && File.Exists(doneFile) && new FileInfo(chunksFile).Length == entry.Size)
        {
            foreach (var line in File.ReadAllLines(doneFile))
                if (int.TryParse(line, out var id) && id >= 0 && id < count) done[id] = true;
        }
        else
        {
            DeleteChunked(final);
        }
        // With 20 MiB and 8 MiB chunks, i=2 gives min(8, 20-16) = 4 MiB.
        long Length(int i) => Math.Min(chunk, entry.Size - i * chunk);
        // Resumed bytes count toward the percentage, but speed is measured from startBytes.
        var received = Enumerable.Range(0, count).Where(i => done[i]).Sum(Length);
        var startBytes = received;
        var queue = new ConcurrentQueue<int>(Enumerable.Range(0, count).Where(i => !done[i]));
        var watch = Stopwatch.StartNew();
        long lastReport = -1_000;
        var gate = new object();
        // The lock guards only the throttle timestamp. The callback runs outside it, so concurrent
        // reports can arrive out of order. Speed shows 0 during the first second.
        void Report(bool force = false)
        {
            var elapsed = watch.ElapsedMilliseconds;
            var current = Interlocked.Read(ref received);
            lock (gate)
            {
                if (!force && elapsed - lastReport < 150) return;
                lastReport = elapsed;
            }
            var speed = (current - startBytes) / Math.Max(0.001, watch.Elapsed.TotalSeconds);
            progress?.Report(new("Pobieranie " + entry.Path, entry.Size == 0 ? 100 : current * 100.0 / entry.Size, current, entry.Size,
                watch.Elapsed.TotalSeconds < 1 ? 0 : speed, 0, 0));
        }
        Report(true);
        // The data file is sized to the full length up front, so each chunk can be written at its
        // own offset independently.
        using var handle = File.OpenHandle(chunksFile, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, FileOptions.Asynchronous);
        if (RandomAccess.GetLength(handle) != entry.Size) RandomAccess.SetLength(handle, entry.Size);
        // Each chunk index is appended and flushed only after that chunk's data write has
        // returned.
        await using var log = new StreamWriter(new FileStream(doneFile, FileMode.Append, FileAccess.Write, FileShare.None));
        // Serialises log writes, because the workers share a single StreamWriter.
        var logGate = new SemaphoreSlim(1, 1);
        using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);

        async Task WorkerAsync()
        {
            // Workers pull indexes from the shared queue until it is empty, so each chunk is taken
            // by one worker.
            while (queue.TryDequeue(out var id))
            {
                var offset = id * chunk;
                var want = Length(id);
                for (var attempt = 0; ; attempt++)
                {
                    try
                    {
                        // The whole chunk is buffered before writing, so a short read never lands
                        // in the file. Each worker holds up to ChunkSize bytes.
                        var bytes = new byte[want];
                        using var request = new HttpRequestMessage(HttpMethod.Get, url);
                        request.Headers.Range = new RangeHeaderValue(offset, offset + want - 1);
                        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, stop.Token);
                        response.EnsureSuccessStatusCode();
                        // A 200 status here means the server ignored Range and sent the whole
                        // object.
                        if (response.StatusCode != HttpStatusCode.PartialContent) throw new RangeNotSupportedException();
                        await using (var input = await response.Content.ReadAsStreamAsync(stop.Token))
                        {
                            long position = 0;
                            while (position < want)
                            {
                                using var readTimeout = CancellationTokenSource.CreateLinkedTokenSource(stop.Token);
                                readTimeout.CancelAfter(TimeSpan.FromSeconds(45));
                                var got = await input.ReadAsync(bytes.AsMemory((int)position), readTimeout.Token);
                                // An early end of body counts as a failure and is retried.
                                if (got == 0) throw new InvalidDataException("Nieprawidlowy rozmiar chunka");
                                position += got;
                            }
                        }
                        await RandomAccess.WriteAsync(handle, bytes, offset, stop.Token);
                        await logGate.WaitAsync(stop.Token);
                        try { await log.WriteLineAsync(id.ToString()); await log.FlushAsync(stop.Token); }
                        finally { logGate.Release(); }
                        Interlocked.Add(ref received, want);
                        Report();
                        break;
                    }
                    catch (Exception error) when (error is not RangeNotSupportedException && attempt < 4 && !stop.IsCancellationRequested)
                    {
                        await Task.Delay(250 * (1 << attempt), stop.Token);
                    }
                }
            }
        }
        // The worker count is Connections capped by the number of remaining chunks, with a minimum
        // of one.
        var workers = Enumerable.Range(0, Math.Max(1, Math.Min(Connections, queue.Count))).Select(_ => Task.Run(WorkerAsync)).ToArray();
        try
        {
            await Task.WhenAll(workers);
        }
        catch
        {
            // Pierwszy prawdziwy blad ma pierwszenstwo przed anulowaniami pozostalych watkow.
            var first = workers.Where(t => t.IsFaulted).SelectMany(t => t.Exception!.InnerExceptions).FirstOrDefault(e => e is not OperationCanceledException);
            if (first != null) ExceptionDispatchInfo.Throw(first);
            throw;
        }
        Report(true);
        // Both files are closed before hashing, because the data file was opened with
        // FileShare.None.
        handle.Dispose(); await log.DisposeAsync();
        // On a hash mismatch both state files are removed, so the next attempt starts over.
        if (!await ManifestSecurity.MatchesAsync(chunksFile, entry, ct))
        {
            DeleteChunked(final);
            throw new CryptographicException("Bledna suma SHA256: " + entry.Path);
        }
        File.Move(chunksFile, final, true);
        // The log is removed only after the data file has been renamed, so an interrupted rename
        // keeps chunk progress.
        if (File.Exists(doneFile)) File.Delete(doneFile);
        return final;
    }

    public void Dispose() => http.Dispose();
}
