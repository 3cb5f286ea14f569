// Stand-in of the Dalsavik portal, which can't be had: the feed, account creation (/clientcreateaccount.php),
// the device report (challenge + device token) and the appearance images (a small solid-colour PNG).
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DalsavikPortal;

public static class Extras
{
    // Account creation reads its reply with the exact property names (IsValid, GeneratedName, ...).
    static readonly JsonSerializerOptions Exact = new() { PropertyNamingPolicy = null };

    public static void Map(WebApplication app, PortalState s)
    {
        app.MapGet("/api/launcher/feed", () =>
        {
            lock (s)
            {
                var day = DateTime.UtcNow.DayOfYear;
                return Results.Json(new
                {
                    world = new { name = s.World.Name, online = s.World.Online, players = s.World.Online ? s.Characters.Count(c => c.Online) : 0 },
                    boosted = new
                    {
                        creature = s.BoostedCreatures.Count == 0 ? null : s.BoostedCreatures[day % s.BoostedCreatures.Count],
                        boss = s.BoostedBosses.Count == 0 ? null : s.BoostedBosses[day % s.BoostedBosses.Count],
                    },
                });
            }
        });

        app.MapPost("/clientcreateaccount.php", async (HttpContext http) =>
        {
            JsonElement body;
            try { body = (await JsonSerializer.DeserializeAsync<JsonElement>(http.Request.Body)); }
            catch (JsonException) { return Results.Json(new { errorMessage = "Nieprawidlowe zadanie." }, Exact, statusCode: 400); }
            string Str(string name) => body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()!.Trim() : "";
            lock (s)
            {
                string? EmailError(string email) => !LauncherApi.EmailOk(email) ? "Nieprawidlowy adres e-mail."
                    : s.Accounts.Any(a => a.Email.Equals(email, StringComparison.OrdinalIgnoreCase)) ? "Ten adres e-mail jest juz zajety." : null;
                switch (Str("action"))
                {
                    case "checkemail":
                        var emailError = EmailError(Str("key"));
                        return Results.Json(new { IsValid = emailError is null, errorMessage = emailError }, Exact);
                    case "checkcharactername":
                        var nameError = LauncherApi.NameError(s, Str("name"));
                        return Results.Json(new { IsAvailable = nameError is null, errorMessage = nameError }, Exact);
                    case "generatecharactername":
                        string[] first = ["Al", "Bor", "Dar", "El", "Gor", "Ka", "Lu", "Mi", "Ra", "Sva", "Tor", "Ve", "Zo"];
                        string[] last = ["dan", "mir", "rik", "wen", "slav", "tan", "bor", "na", "lia", "vik"];
                        for (var attempt = 0; attempt < 200; attempt++)
                        {
                            var name = first[RandomNumberGenerator.GetInt32(first.Length)] + last[RandomNumberGenerator.GetInt32(last.Length)];
                            if (LauncherApi.NameError(s, name) is null) return Results.Json(new { GeneratedName = name }, Exact);
                        }
                        return Results.Json(new { errorMessage = "Brak wolnych nazw." }, Exact, statusCode: 409);
                    case "createaccountandcharacter":
                        var email = Str("email");
                        var characterName = Str("character_name");
                        var error = EmailError(email) ?? LauncherApi.NameError(s, characterName)
                            ?? (!LauncherApi.PasswordOk(Str("password")) ? "Haslo: 10-29 liter i cyfr, w tym mala litera, wielka litera i cyfra." : null)
                            ?? (Str("sex") is not ("male" or "female") ? "Wybierz plec." : null);
                        if (error != null) return Results.Json(new { Success = false, errorMessage = error }, Exact, statusCode: 400);
                        var id = s.NextId();
                        var account = new Account
                        {
                            Id = id, Name = characterName, Email = email, Password = Str("password"),
                            CreatedAt = DateTime.Now.ToString("yyyy-MM-dd"), ReferralCode = "REF-" + id,
                        };
                        s.Accounts.Add(account);
                        LauncherApi.NewCharacter(s, account, characterName, Str("sex"), "none");
                        return Results.Json(new { Success = true, errorMessage = (string?)null }, Exact);
                    default:
                        return Results.Json(new { errorMessage = "Nieznana akcja." }, Exact, statusCode: 400);
                }
            }
        });

        app.MapGet("/api/launcher/challenge", () =>
        {
            var challenge = PortalState.NewToken();
            lock (s) s.Challenges[challenge] = DateTimeOffset.UtcNow.AddMinutes(5);
            return Results.Json(new { challenge });
        });

        app.MapPost("/api/launcher/device", async (HttpContext http) =>
        {
            using var buffer = new MemoryStream();
            await http.Request.Body.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            string hwid;
            try
            {
                using var doc = JsonDocument.Parse(bytes);
                hwid = doc.RootElement.TryGetProperty("hwid", out var h) && h.ValueKind == JsonValueKind.String ? h.GetString()! : "";
            }
            catch (JsonException) { return LauncherApi.Fail(400, "Nieprawidlowy raport urzadzenia."); }
            if (hwid.Length == 0) return LauncherApi.Fail(400, "Brak identyfikatora urzadzenia.");
            var headers = http.Request.Headers;
            var challenge = headers["X-Dalsavik-Challenge"].ToString();
            lock (s)
            {
                if (challenge.Length > 0)
                {
                    if (!s.Challenges.Remove(challenge, out var until) || until < DateTimeOffset.UtcNow) return LauncherApi.Fail(403, "Nieznane lub przeterminowane wyzwanie.");
                    try
                    {
                        using var key = ECDsa.Create();
                        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(headers["X-Dalsavik-Key"].ToString()), out _);
                        var signed = Encoding.ASCII.GetBytes(challenge + "\n").Concat(bytes).ToArray();
                        if (!key.VerifyData(signed, Convert.FromBase64String(headers["X-Dalsavik-Signature"].ToString()), HashAlgorithmName.SHA256))
                            return LauncherApi.Fail(403, "Nieprawidlowy podpis urzadzenia.");
                    }
                    catch (Exception e) when (e is FormatException or CryptographicException) { return LauncherApi.Fail(403, "Nieprawidlowy klucz urzadzenia."); }
                }
                var token = PortalState.NewToken() + PortalState.NewToken();
                s.Devices[token] = new DeviceGrant(hwid, DateTimeOffset.UtcNow.AddDays(1));
                return Results.Json(new { ok = true, deviceToken = token, expiresIn = 86400 });
            }
        });

        app.MapGet("/api/appearance", (string? kind, string? id, string? name, HttpContext http) =>
        {
            string? key;
            lock (s)
                key = kind switch
                {
                    "outfit" => int.TryParse(id, out _) ? http.Request.QueryString.Value : null,
                    "monster" => string.IsNullOrWhiteSpace(name) ? null : "monster:" + name.Trim().ToLowerInvariant(),
                    "player" => s.CharacterByName(name) is { } c ? $"?kind=outfit&id={c.LookType}&head={c.Head}&body={c.Body}&legs={c.Legs}&feet={c.Feet}&addons={c.Addons}" : null,
                    _ => null,
                };
            if (key is null) return Results.NotFound();
            var rgb = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            return Results.File(Png(64, 64, rgb[0], rgb[1], rgb[2]), "image/png");
        });
    }

    /// <summary>A solid-colour RGB PNG: signature, IHDR, one zlib IDAT, IEND.</summary>
    static byte[] Png(int width, int height, byte r, byte g, byte b)
    {
        var row = 1 + width * 3;
        var raw = new byte[row * height];
        for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
                (raw[y * row + 1 + x * 3], raw[y * row + 2 + x * 3], raw[y * row + 3 + x * 3]) = (r, g, b);
        using var packed = new MemoryStream();
        using (var z = new ZLibStream(packed, CompressionLevel.Optimal)) z.Write(raw);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        header[8] = 8; // bit depth; colour type 2 (RGB) follows
        header[9] = 2;
        using var png = new MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk(png, "IHDR", header);
        Chunk(png, "IDAT", packed.ToArray());
        Chunk(png, "IEND", []);
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        var typed = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
        Span<byte> number = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(number, data.Length);
        png.Write(number);
        png.Write(typed);
        var crc = 0xFFFFFFFFu;
        foreach (var octet in typed)
        {
            crc ^= octet;
            for (var k = 0; k < 8; k++) crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
        }
        BinaryPrimitives.WriteUInt32BigEndian(number, ~crc);
        png.Write(number);
    }
}
