/*
 * Gathers a Windows machine's hardware and OS details through WMI, the registry and the network
 * interfaces, hashes a fixed set of identifier signals into a hardware id, and posts the whole
 * report as JSON to a launcher endpoint. CollectAndSendAsync deletes an old local file, runs
 * Collect on the thread pool under a 30-second cap, then hands the report to SendAsync. SendAsync
 * retries transient failures and turns the reply into a Submission that holds an optional device
 * token and its expiry. Before each post, SignAsync fetches a challenge from the same host and,
 * when a persistent ECDSA key opened, signs the challenge plus body into request headers. WMI and
 * platform reads go through Safe, so a failed query yields null instead of aborting collection.
 */
using System.IO;
using System.Management;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using TelleMex.Core;

namespace TelleMex;

public static class DeviceInfo
{
    /// <summary>Where a device's report goes.</summary>
    public static readonly Uri DefaultEndpoint = new("https://203.0.113.10/api/launcher/device");

    /// <summary>
    /// Shared by request serialization and by reply and challenge parsing, so every JSON name on
    /// the wire is camelCase unless a property overrides it.
    /// </summary>
    static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };

    /// <summary>
    /// Recomputed on each access; the path sits under the user's local application data folder.
    /// </summary>
    static string LegacyFile =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "device.json");

    /// <summary>Gather on a background thread — WMI can take a few seconds — then send.</summary>
    public static async Task<Submission?> CollectAndSendAsync(string source, string appVersion, string screen,
        Uri? endpoint,
        CancellationToken ct)
    {
        // Deletion is best effort: I/O and access errors are swallowed so the report is still
        // collected and sent.
        try
        {
            if (File.Exists(LegacyFile))
            {
                File.Delete(LegacyFile);
            }
        }
        catch (IOException)
        {
            // another instance holds it
        }
        catch (UnauthorizedAccessException)
        {
        }

        // WaitAsync throws TimeoutException after 30 seconds but does not stop Collect, which
        // keeps running in the background; the token passed to Task.Run only prevents a start that
        // has not happened yet.
        var report = await Task.Run(() => Collect(source, appVersion, screen), ct)
            .WaitAsync(TimeSpan.FromSeconds(30), ct);

        return await SendAsync(report, endpoint, ct);
    }

    public static async Task<Submission?> SendAsync(Report report, Uri? endpoint, CancellationToken ct)
    {
        // A new client per call, disposed on return; its 15-second timeout covers both the
        // challenge GET and the POST, and a timeout surfaces as TaskCanceledException.
        using var http = new HttpClient(PinnedTls.CreateHandler(withPublicKey: true))
            { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelleMex/" + report.AppVersion);

        // At most three attempts; the loop ends by return or by an exception no filter accepts. A
        // 503 on attempt 1 waits 2 s, on attempt 2 waits 4 s, and on attempt 3 propagates because
        // attempt < 3 fails.
        for (var attempt = 1;; attempt++)
        {
            try
            {
                // Serialized inside the loop because each attempt fetches a new challenge, and the
                // signature must cover exactly these bytes.
                var body = JsonSerializer.SerializeToUtf8Bytes(report, Json);
                using var request = new HttpRequestMessage(HttpMethod.Post, endpoint ?? DefaultEndpoint)
                    { Content = new ByteArrayContent(body) };
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json")
                    { CharSet = "utf-8" };
                // Must run before SendAsync, since it only adds headers to the request.
                await SignAsync(http, request, endpoint ?? DefaultEndpoint, body, ct);
                using var response = await http.SendAsync(request, ct);
                // A non-success status throws HttpRequestException with StatusCode set, so a 4xx
                // propagates at once while a 5xx goes to the retry filter.
                response.EnsureSuccessStatusCode();

                Reply? reply = null;
                // Malformed reply JSON leaves reply null; the submission still succeeds, just
                // without a token.
                try { reply = await response.Content.ReadFromJsonAsync<Reply>(Json, ct); }
                catch (JsonException) { }
                // Accept only a non-empty token of at most 256 characters.
                var token = reply?.DeviceToken is { Length: > 0 and <= 256 } candidate
                    ? candidate
                    : null;
                // ExpiresIn is clamped to 0..86400 seconds: 100000 becomes one day ahead, -5 or a
                // missing value gives an expiry of now.
                return new Submission(report, token,
                    DateTimeOffset.UtcNow.AddSeconds(Math.Clamp(reply?.ExpiresIn ?? 0, 0, 86400)));
            }
            catch (HttpRequestException ex) when (attempt < 3 && (ex.StatusCode is not { } code || (int)code >= 500))
            {
                // Failures with no status code, such as connection errors, also retry; the delay
                // itself honours cancellation.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
            catch (TaskCanceledException) when (attempt < 3 && !ct.IsCancellationRequested)
            {
                // A cancellation the caller did not request is treated as a client timeout and
                // retried; a real caller cancellation propagates.
                await Task.Delay(TimeSpan.FromSeconds(attempt * 2), ct);
            }
        }
    }

    // Sign the request body with the device key so a valid hwid cannot be replayed
    // without the key itself. Without a key or a usable challenge the request goes unsigned.
    static async Task SignAsync(HttpClient http, HttpRequestMessage request, Uri endpoint, byte[] body,
        CancellationToken ct)
    {
        // Instance opens the key once per process; null means neither provider could open and
        // sign.
        var key = DeviceKey.Instance;
        if (key is null)
        {
            return;
        }

        string? challenge;
        try
        {
            // The absolute path replaces the endpoint's path while keeping its scheme, host and
            // port.
            var challengeUri = new Uri(endpoint, "/api/launcher/challenge");
            challenge = (await http.GetFromJsonAsync<Challenge>(challengeUri, Json, ct))?.ChallengeValue;
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or NotSupportedException
                                       or TaskCanceledException && !ct.IsCancellationRequested)
        {
            // Any fetch or parse failure leaves the request unsigned; the cancellation check
            // applies to every listed type, so a caller cancellation propagates instead.
            return;
        }

        // An empty or over-long challenge is not signed and not sent.
        if (string.IsNullOrEmpty(challenge) || challenge.Length > 200)
        {
            return;
        }

        // Signed payload: challenge + "\n" + raw body bytes.
        var payload = new byte[Encoding.ASCII.GetByteCount(challenge) + 1 + body.Length];
        // ASCII encoding writes one byte per character, replacing non-ASCII with '?', so written
        // equals the computed count. For challenge "abc" and a 10-byte body the payload is 14
        // bytes, newline at index 3, body from index 4.
        var written = Encoding.ASCII.GetBytes(challenge, payload);
        payload[written] = 0x0A;
        body.CopyTo(payload, written + 1);

        byte[] signature;
        try
        {
            // ECDsa.SignData defaults to the fixed r||s format, 64 bytes for a P-256 key.
            signature = key.Value.Key.SignData(payload, HashAlgorithmName.SHA256);
        }
        catch (CryptographicException)
        {
            return;
        }

        request.Headers.Add("X-Dalsavik-Challenge", challenge);
        // The public key is sent as base64 SubjectPublicKeyInfo so the receiver can verify without
        // prior enrollment data.
        request.Headers.Add("X-Dalsavik-Key", Convert.ToBase64String(key.Value.Der));
        // Store is "tpm" or "software", telling which provider holds the key.
        request.Headers.Add("X-Dalsavik-Key-Store", key.Value.Store);
        request.Headers.Add("X-Dalsavik-Signature", Convert.ToBase64String(signature));
    }

    // ---- collection --------------------------------------------------------

    public static Report Collect(string source, string appVersion, string screen)
    {
        // First returns null when a query fails or matches nothing; Text and Long then return
        // null, so a missing class only leaves fields empty.
        var bios = First("SELECT SerialNumber,Manufacturer,SMBIOSBIOSVersion FROM Win32_BIOS");
        var board = First("SELECT Manufacturer,Product,SerialNumber FROM Win32_BaseBoard");
        var product = First("SELECT UUID,Vendor,Name FROM Win32_ComputerSystemProduct");
        var cpu = First("SELECT Name,ProcessorId,NumberOfCores FROM Win32_Processor");
        var cs = First("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
        var os = First("SELECT BuildNumber FROM Win32_OperatingSystem");

        var disks = All("SELECT Model,SerialNumber,Size,InterfaceType,Index FROM Win32_DiskDrive")
            .Select(d => new Disk(Text(d, "Model"), Text(d, "SerialNumber"), Long(d, "Size"), Text(d, "InterfaceType")))
            .ToArray();

        var gpus = All("SELECT Name,DriverVersion,AdapterRAM FROM Win32_VideoController")
            .Select(g => new Gpu(Text(g, "Name"), Text(g, "DriverVersion"), Long(g, "AdapterRAM")))
            .ToArray();

        // Null when the registry key or value is missing or reading it throws a type Safe handles.
        var machineGuid =
            Safe(() =>
            {
                using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                return key?.GetValue("MachineGuid") as string;
            });

        var systemDiskSerial = SystemDiskSerial();
        // Clean runs before hashing so placeholder values never enter the hwid.
        var smbios = Clean(Text(product, "UUID"));
        var boardSerial = Clean(Text(board, "SerialNumber"));
        var cpuId = Clean(Text(cpu, "ProcessorId"));

        // Fixed order + fixed labels: the hash changing with ordering would look like device churn.
        var signals = new List<(string Key, string? Value)>
        {
            ("machineGuid", machineGuid),
            ("smbiosUuid", smbios),
            ("boardSerial", boardSerial),
            ("cpuId", cpuId),
            ("systemDiskSerial", Clean(systemDiskSerial)),
        }.Where(s => !string.IsNullOrWhiteSpace(s.Value)).ToList();

        // Absent signals are skipped, so HwidSources tells which ones fed the hash. With
        // machineGuid "ab" and cpuId "x" only, the material is the prefix, then
        // "|machineGuid=AB|cpuId=X". With no signals it is the bare prefix and "|", so all such
        // machines share one hwid.
        var material = "dalsavik-hwid-v1|" +
                       string.Join("|", signals.Select(s => $"{s.Key}={s.Value!.Trim().ToUpperInvariant()}"));
        // Lower-case hex of a SHA-256 digest: always 64 characters.
        var hwid = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(material))).ToLowerInvariant();

        // Arguments are positional and must stay in the Report record's parameter order; CpuCores
        // narrows the WMI long, while LogicalProcessors comes from the runtime.
        return new Report(
            1, DateTimeOffset.UtcNow, source, appVersion, hwid, signals.Select(s => s.Key).ToArray(),
            machineGuid, smbios,
            Clean(Text(bios, "SerialNumber")), Text(bios, "Manufacturer"), Text(bios, "SMBIOSBIOSVersion"),
            Text(board, "Manufacturer"), Text(board, "Product"), boardSerial,
            Text(product, "Vendor"), Text(product, "Name"),
            Text(cpu, "Name")?.Trim(), cpuId, (int?)Long(cpu, "NumberOfCores"), Environment.ProcessorCount,
            Long(cs, "TotalPhysicalMemory"), Clean(systemDiskSerial), Safe(VolumeSerial),
            disks, gpus, Adapters(),
            Environment.MachineName, RuntimeInformation.OSDescription, Text(os, "BuildNumber"),
            RuntimeInformation.OSArchitecture.ToString(), screen,
            System.Globalization.CultureInfo.InstalledUICulture.Name, TimeZoneInfo.Local.Id);
    }

    /// <summary>
    /// Skips loopback and tunnel interfaces and keeps only 6-byte, not-all-zero addresses formatted
    /// as upper-case hex pairs joined by colons; adapters that are up sort first, and a failed
    /// enumeration yields an empty array.
    /// </summary>
    static NetworkAdapter[] Adapters() => Safe(() => NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType is not (NetworkInterfaceType.Loopback or NetworkInterfaceType.Tunnel))
            .Select(n => (Nic: n, Bytes: n.GetPhysicalAddress().GetAddressBytes()))
            .Where(x => x.Bytes.Length == 6 && x.Bytes.Any(b => b != 0))
            .Select(x => new NetworkAdapter(x.Nic.Name, x.Nic.Description,
                string.Join(":", x.Bytes.Select(b => b.ToString("X2"))), x.Nic.NetworkInterfaceType.ToString(),
                x.Nic.OperationalStatus == OperationalStatus.Up))
            .OrderByDescending(a => a.Up).ToArray())
        ?? Array.Empty<NetworkAdapter>();

    static string? SystemDiskSerial()
    {
        // DeviceID in WMI has no trailing backslash, hence the trim.
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\'); // "C:"
        if (drive is null)
        {
            return null;
        }

        return Safe(() =>
        {
            // Walks logical disk to partition to physical drive and returns the serial of the
            // first drive reached; null if nothing is associated.
            foreach (var partition in All(
                         $"ASSOCIATORS OF {{Win32_LogicalDisk.DeviceID='{drive}'}} WHERE AssocClass=Win32_LogicalDiskToPartition"))
            {
                foreach (var disk in All(
                             $"ASSOCIATORS OF {{Win32_DiskPartition.DeviceID='{partition["DeviceID"]}'}} WHERE AssocClass=Win32_DiskDriveToDiskPartition"))
                {
                    return Text(disk, "SerialNumber");
                }
            }

            return null;
        });
    }

    static string? VolumeSerial()
    {
        var drive = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
        return Text(First($"SELECT VolumeSerialNumber FROM Win32_LogicalDisk WHERE DeviceID='{drive}'"),
            "VolumeSerialNumber");
    }

    // OEMs often fill SMBIOS fields with boilerplate ("TO BE FILLED BY O.E.M.", "0",
    // "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF"). Such placeholders are dropped and
    // real values trimmed, so the hash stays stable across reads.
    static readonly string[] Placeholders =
    [
        "TO BE FILLED BY O.E.M", "DEFAULT STRING", "NONE", "N/A", "0", "SYSTEM SERIAL NUMBER",
        "NOT APPLICABLE", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "00000000-0000-0000-0000-000000000000",
        "BASE BOARD SERIAL NUMBER",
    ];

    /// <summary>
    /// Matching uses the value trimmed of spaces and dots and upper-cased, but a kept value has
    /// only spaces trimmed. "To be filled by O.E.M." trims to "To be filled by O.E.M", which
    /// matches and becomes null.
    /// </summary>
    static string? Clean(string? value)
    {
        var v = value?.Trim().Trim('.');
        return string.IsNullOrWhiteSpace(v) || Placeholders.Contains(v.ToUpperInvariant())
            ? null
            : value!.Trim();
    }

    /// <summary>
    /// Each query gets an 8-second WMI timeout; results are copied into a list before the
    /// collection is disposed, and a failed query returns an empty list.
    /// </summary>
    static List<System.Management.ManagementBaseObject> All(string query)
    {
        return Safe(() =>
        {
            using var searcher = new ManagementObjectSearcher(query)
                { Options = { Timeout = TimeSpan.FromSeconds(8) } };
            using var results = searcher.Get();
            return results.Cast<System.Management.ManagementBaseObject>().ToList();
        }) ?? [];
    }

    static System.Management.ManagementBaseObject? First(string query) => All(query).FirstOrDefault();

    /// <summary>
    /// Reading a property the object lacks throws ManagementException, which Safe turns into null.
    /// </summary>
    static string? Text(System.Management.ManagementBaseObject? o, string name) => Safe(() => o?[name]?.ToString());
    static long? Long(System.Management.ManagementBaseObject? o, string name) => Safe(() =>
    {
        var value = o?[name];
        // A value beyond the long range throws OverflowException and also becomes null.
        return value is null ? null : (long?)Convert.ToInt64(value);
    });

    /// <summary>
    /// Only the listed exception types become default (null here); any other exception propagates
    /// to the caller.
    /// </summary>
    static T? Safe<T>(Func<T?> read)
    {
        try
        {
            return read();
        }
        catch (Exception ex) when (ex is ManagementException or UnauthorizedAccessException
                                       or InvalidOperationException or IOException
                                       or FormatException or InvalidCastException or OverflowException
                                       or System.Net.NetworkInformation.NetworkInformationException
                                       or System.Runtime.InteropServices.COMException
                                       or System.Security.SecurityException)
        {
            return default;
        }
    }

    // ---- model -------------------------------------------------------------

    /// <summary>
    ///     Persistent ECDSA P-256 identity key, held in the TPM where available and in
    ///     the software key store otherwise. `Store` reports which one holds it.
    /// </summary>
    public static class DeviceKey
    {
        /// <summary>
        /// A fixed name, so later runs reopen the same persisted key instead of creating a new one.
        /// </summary>
        const string Name = "Dalsavik-Device-Key-v1";

        /// <summary>
        /// The Lazy runs Open once per process and caches its result, a null one included, so a
        /// failed open is not retried until restart.
        /// </summary>
        static readonly Lazy<(ECDsa Key, byte[] Der, string Store)?> Lazy = new(Open);

        public static (ECDsa Key, byte[] Der, string Store)? Instance => Lazy.Value;

        static (ECDsa, byte[], string)? Open()
        {
            // TPM first, the software key store as fallback.
            var providers = new[]
            {
                (CngProvider.MicrosoftPlatformCryptoProvider, "tpm"),
                (CngProvider.MicrosoftSoftwareKeyStorageProvider, "software"),
            };
            foreach (var (provider, store) in providers)
            {
                try
                {
                    // Reuses an existing key under the name, otherwise creates a P-256 key in that
                    // provider.
                    var opened = CngKey.Exists(Name, provider)
                        ? CngKey.Open(Name, provider)
                        : CngKey.Create(CngAlgorithm.ECDsaP256, Name, new CngKeyCreationParameters
                        {
                            Provider = provider,
                            // The private key is not exportable.
                            ExportPolicy = CngExportPolicies.None,
                        });
                    var key = new ECDsaCng(opened);
                    // A key that opens but cannot sign throws here, and the loop moves on to the
                    // software provider.
                    key.SignData([0x01], HashAlgorithmName.SHA256); // prove the key is usable here
                    return (key, key.ExportSubjectPublicKeyInfo(), store);
                }
                catch (Exception ex) when (ex is CryptographicException or PlatformNotSupportedException)
                {
                    // this provider cannot open or sign — try the next one
                }
            }

            // Reached when both providers fail; requests then go unsigned.
            return null;
        }
    }

    public sealed record Report(
        int Schema,
        DateTimeOffset CollectedAt,
        string Source,
        string AppVersion,
        string Hwid,
        string[] HwidSources,
        string? MachineGuid,
        string? SmbiosUuid,
        string? BiosSerial,
        string? BiosVendor,
        string? BiosVersion,
        string? BoardManufacturer,
        string? BoardProduct,
        string? BoardSerial,
        string? SystemManufacturer,
        string? SystemModel,
        string? CpuName,
        string? CpuId,
        int? CpuCores,
        int LogicalProcessors,
        long? MemoryBytes,
        string? SystemDiskSerial,
        string? SystemVolumeSerial,
        Disk[] Disks,
        Gpu[] Gpus,
        NetworkAdapter[] NetworkAdapters,
        string ComputerName,
        string OsDescription,
        string? OsBuild,
        string OsArchitecture,
        string ScreenResolution,
        string Culture,
        string TimeZone);

    public sealed record Disk(string? Model, string? Serial, long? Size, string? Interface);

    public sealed record Gpu(string? Name, string? DriverVersion, long? Memory);

    public sealed record NetworkAdapter(string Name, string Description, string Mac, string Type, bool Up);

    public sealed record Submission(Report Report, string? DeviceToken, DateTimeOffset ExpiresAt)
    {
        /// <summary>
        /// Needs a token and more than one hour left: an ExpiresIn of exactly 3600 is never Fresh
        /// once any time has passed.
        /// </summary>
        public bool Fresh => DeviceToken is not null && ExpiresAt - DateTimeOffset.UtcNow > TimeSpan.FromHours(1);
    }

    sealed record Reply(bool Ok, string? DeviceToken, int? ExpiresIn);

    /// <summary>
    /// The explicit name maps the reply field "challenge" onto ChallengeValue.
    /// </summary>
    sealed record Challenge(
        [property: JsonPropertyName("challenge")] string ChallengeValue);
}
