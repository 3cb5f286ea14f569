/*
 * Client for the portal's launcher API. It holds one bearer-token session and the account data the
 * server sends back with it, and offers async calls for login, session restore, launch
 * reservation, characters, rewards, profiles, guilds, friends, mail, and the admin whitelist and
 * beta queue. LoginAsync or RestoreAsync must succeed first, because they set Current. Most other
 * calls go through Post, which sends nothing and returns null while Current is null. Replies are
 * read as loose JsonElement trees, and helpers turn missing or mistyped fields into null or zero.
 * A 401 seen by Post, ReserveLaunchAsync or FetchRequiredEditionAsync runs ForgetSession, so
 * Current can drop to null in the middle of any of them.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace TelleMex.Core;

/// <summary>Logowanie do konta gry przez serwer portalowy (POST /api/launcher/login). Bez UI.</summary>
public sealed class AuthService : IDisposable
{
    /// <summary>
    /// The live session; null means no login. Only LoginAsync and RestoreAsync assign it, and
    /// ForgetSession clears it. ValidateForLaunchAsync compares it by reference to detect a session
    /// swap during an await.
    /// </summary>
    public AuthSession? Current { get; private set; }
    /// <summary>Haslo z biezacej sesji.</summary>
    public string? Password { get; private set; }
    /// <summary>
    /// Replaced as a whole by ApplyAccountPayload on every successful login, restore, validation,
    /// refresh or character creation. It is never null; the empty collection is the "no characters"
    /// state.
    /// </summary>
    public IReadOnlyList<CharacterInfo> Characters { get; private set; } = [];
    /// <summary>
    /// ApplyAccountPayload always overwrites this, so a payload without a "mountReward" object
    /// resets it to null. ClaimMountAsync also assigns it from its reply.
    /// </summary>
    public MountRewardInfo? MountReward { get; private set; }
    /// <summary>
    /// Unlike MountReward, ApplyAccountPayload keeps the previous value when a payload has no
    /// "wheel" object. SpinWheelAsync patches its counters in place.
    /// </summary>
    public WheelStatusInfo? Wheel { get; private set; }
    /// <summary>
    /// Follows the same keep-previous rule as Wheel: ApplyAccountPayload only replaces it when the
    /// payload carries a complete referral.
    /// </summary>
    public ReferralInfo? Referral { get; private set; }
    /// <summary>
    /// Recomputed only when a payload has an "account" object. It is true for account.isAdmin =
    /// true, or for a numeric account.type of 5 or more.
    /// </summary>
    public bool IsAdmin { get; private set; }
    /// <summary>
    /// Defaults to "beta". FetchRequiredEditionAsync and SetRequiredEditionAsync set it, and
    /// ForgetSession puts the default back.
    /// </summary>
    public string RequiredLauncherEdition { get; private set; } = "beta";
    /// <summary>
    /// Set from the edition endpoints. It is true after any successful SetRequiredEditionAsync, and
    /// false again after ForgetSession.
    /// </summary>
    public bool CanManageRequiredEdition { get; private set; }
    /// <summary>
    /// Defaults to true. It becomes false only when the edition endpoint explicitly returns
    /// launcherAllowed: false.
    /// </summary>
    public bool BetaLaunchAllowed { get; private set; } = true;
    /// <summary>
    /// True only after a reply that carried a boolean launcherAllowed. This lets callers tell an
    /// explicit allow apart from the default true of BetaLaunchAllowed.
    /// </summary>
    public bool WhitelistAccessKnown { get; private set; }
    /// <summary>
    /// The only vocation strings CreateCharacterAsync accepts. The check uses the array's Contains,
    /// so matching is exact and case-sensitive; "Knight" is rejected.
    /// </summary>
    public static readonly string[] StarterVocations = ["none", "knight", "paladin", "sorcerer", "druid"];

    /// <summary>
    /// One client shared by every request. Bearer tokens are attached per request rather than in
    /// DefaultRequestHeaders, so switching or dropping the session needs no change here.
    /// </summary>
    private readonly HttpClient http;
    /// <summary>
    /// Base address for Url and AppearanceUri. Both resolve absolute paths against it, so only its
    /// scheme, host and port matter; any path inside it is replaced.
    /// </summary>
    private readonly Uri root;
    /// <summary>
    /// Holds the remembered login as token + "\n" + password. LoginAsync without remember clears
    /// it, a 401 in RestoreAsync clears it, and so does ForgetSession.
    /// </summary>
    private readonly ITokenStore store;

    public AuthService(Uri root, ITokenStore store, HttpMessageHandler? handler = null)
    {
        this.root = root;
        this.store = store;
        // The HttpClient(handler) constructor takes ownership of the handler, including one passed
        // in by the caller, and Dispose releases it. A 15-second timeout surfaces as
        // TaskCanceledException, which every catch block reports as a connection failure.
        http = new HttpClient(handler ?? PinnedTls.CreateHandler(false)) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelleMex/auth");
    }

    /// <summary>
    /// Builds the endpoint address from an absolute path, so a name such as "launch/reserve"
    /// becomes /api/launcher/launch/reserve at the root's host. This holds even if root itself has
    /// a path such as /portal/.
    /// </summary>
    private Uri Url(string name) => new(root, "/api/launcher/" + name);

    /// <summary>Resolves an appearance URI from launcher JSON (may be relative to the portal root).</summary>
    public Uri AppearanceUri(string relativeOrAbsolute)
    {
        // Blank input throws instead of returning a fallback address, so callers must guard
        // optional appearance fields before calling.
        if (string.IsNullOrWhiteSpace(relativeOrAbsolute))
            throw new ArgumentException("Brak URL wygladu.");
        // An input that parses as an absolute URI is returned unchanged. Otherwise a leading slash
        // is forced and the value is resolved against root, so "img/a.png" becomes /img/a.png at
        // the portal host.
        return Uri.TryCreate(relativeOrAbsolute, UriKind.Absolute, out var abs)
            ? abs
            : new Uri(root, relativeOrAbsolute.StartsWith('/') ? relativeOrAbsolute : "/" + relativeOrAbsolute);
    }

    /// <summary>
    /// Sends the credentials to /login. On success it installs the session, the cached account data
    /// and the remembered entry together. Every failure returns AuthResult with ok false and a null
    /// session.
    /// </summary>
    public async Task<AuthResult> LoginAsync(string email, string password, bool remember, CancellationToken ct = default)
    {
        // A null email is tolerated and trimmed to "". The password is neither trimmed nor
        // altered, so surrounding spaces reach the server.
        email = (email ?? "").Trim();
        // Empty input returns at once, without any request.
        if (email.Length == 0 || string.IsNullOrEmpty(password))
            return new AuthResult(false, "Podaj e-mail i hasło.", null);
        try
        {
            // The anonymous object serializes to the property names email, password and remember.
            using var resp = await http.PostAsJsonAsync(Url("login"), new { email, password, remember }, ct);
            // The HTTP status is not checked. Success is decided only by "ok": true in the body.
            // Read turns a non-JSON body into null, so such replies fall through to the failure
            // message.
            JsonElement? json = await Read(resp, ct);
            if (json is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var token = Str(body, "token");
                // The account name falls back to the typed email when "account" or its string
                // "name" is missing.
                var account = body.TryGetProperty("account", out var a) ? Str(a, "name") ?? email : email;
                // An ok reply without a token counts as a failure and reaches the generic message
                // below.
                if (!string.IsNullOrEmpty(token))
                {
                    // Current is set before ApplyAccountPayload runs, so the session exists by the
                    // time the cached account fields change.
                    Current = new AuthSession(token!, account);
                    Password = password;
                    ApplyAccountPayload(body);
                    // Without remember, the store is cleared, so a token remembered earlier cannot
                    // come back through RestoreAsync after this login.
                    if (remember) store.Save(token + "\n" + password); else store.Clear();
                    return new AuthResult(true, "", Current);
                }
            }
            // Str returns null for a null or non-object reply, so the default text is used
            // whenever the server gave no errorMessage string.
            return new AuthResult(false, Str(json, "errorMessage") ?? "Logowanie nie powiodlo sie.", null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport errors, timeouts and malformed JSON all collapse into the same connection
            // message.
            return new AuthResult(false, "Nie można połączyć z serwerem.", null);
        }
    }

    /// <summary>Restores the session saved by a "remember me" login, cross-checking it with the server.</summary>
    public async Task<AuthResult> RestoreAsync(CancellationToken ct = default)
    {
        // No stored entry returns a failure with an empty message, which lets callers treat
        // "nothing to restore" as a silent case.
        var saved = store.Load();
        if (string.IsNullOrEmpty(saved)) return new AuthResult(false, "", null);
        // Splits at the first newline only. "abc\npw" gives token "abc" and password "pw", while
        // "abc" alone gives token "abc" and a null password.
        var sep = saved.IndexOf('\n');
        var token = sep < 0 ? saved : saved[..sep];
        var password = sep < 0 ? null : saved[(sep + 1)..];
        // An entry such as "\npw" has an empty token, so the unusable entry is deleted rather than
        // sent.
        if (token.Length == 0) { store.Clear(); return new AuthResult(false, "", null); }
        try
        {
            // Asks /session to confirm the stored token, with an empty JSON object as the body.
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("session"));
            req.Content = new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using var r = await http.SendAsync(req, ct);
            JsonElement? json = await Read(r, ct);
            if (json is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                // No email is available here, so a reply without account.name leaves the session
                // name empty.
                var name = body.TryGetProperty("account", out var a) ? Str(a, "name") ?? "" : "";
                Current = new AuthSession(token, name);
                // An entry ending in "\n" yields an empty password, which is stored as null.
                Password = string.IsNullOrEmpty(password) ? null : password;
                ApplyAccountPayload(body);
                return new AuthResult(true, "", Current);
            }
            // Only a 401 deletes the stored entry. Server errors and network failures keep it for
            // a later retry. In-memory state is untouched because Current was never set.
            if (r.StatusCode == HttpStatusCode.Unauthorized) store.Clear();
            // The fallback message is empty, so a failed restore without a server message shows
            // nothing.
            return new AuthResult(false, Str(json, "errorMessage") ?? "", null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new AuthResult(false, "Nie można połączyć z serwerem.", null);
        }
    }

    public async Task LogoutAsync(CancellationToken ct = default)
    {
        // Uses the live token, or else the first line of the remembered entry, so logout can
        // revoke a remembered token even when RestoreAsync never ran.
        var token = Current?.Token;
        if (token == null)
        {
            var saved = store.Load();
            token = saved?.Split('\n')[0];
        }
        // Local state and the stored entry are cleared before the network call, so a failed or
        // cancelled request still leaves the launcher logged out.
        ForgetSession();
        // With no token at all there is nothing to revoke on the server.
        if (string.IsNullOrEmpty(token)) return;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("logout"));
            req.Content = new StringContent(JsonSerializer.Serialize(new { }), Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // The response is not inspected; only an exception would stop it.
            using var r = await http.SendAsync(req, ct);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // The session is already forgotten locally; server-side revocation is best-effort.
        }
    }

    /// <summary>Confirms that the session is still valid immediately before launch/bootstrap.</summary>
    public async Task<AuthResult> ValidateForLaunchAsync(CancellationToken ct = default)
    {
        // Keeps the session reference from before the await. After the call, a different or null
        // Current means Post saw a 401 and ran ForgetSession, or another login replaced the
        // session.
        var expected = Current;
        if (expected is null) return new AuthResult(false, "Sesja wygasla", null);
        // Post returns null when Current is null, but the check above already covers that case.
        var json = await Post("session", "{}", ct);
        if (Current != expected) return new AuthResult(false, "Sesja wygasla", null);
        // A confirmed session also refreshes characters, rewards and the admin flag from the
        // reply.
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            ApplyAccountPayload(body);
            return new AuthResult(true, "", Current);
        }
        return new AuthResult(false, Str(json, "errorMessage") ?? "Nie mozna potwierdzic sesji przed uruchomieniem gry.", null);
    }

    /// <summary>Reserves an exact immutable permit before game bootstrap token issuance.</summary>
    public async Task<LaunchPermitResult> ReserveLaunchAsync(
        string deviceToken,
        string requestId,
        string launcherEdition,
        int? characterId = null,
        CancellationToken ct = default)
    {
        // The three guards return before any request, and each one has its own message.
        if (Current is null) return new LaunchPermitResult(false, "Sesja wygasla", null);
        if (string.IsNullOrWhiteSpace(deviceToken)) return new LaunchPermitResult(false, "Brak tokenu urzadzenia.", null);
        if (string.IsNullOrWhiteSpace(requestId)) return new LaunchPermitResult(false, "Brak identyfikatora zadania.", null);
        // Normalizes the edition: null or blank becomes "beta", and "  Global " becomes "global".
        launcherEdition = string.IsNullOrWhiteSpace(launcherEdition) ? "beta" : launcherEdition.Trim().ToLowerInvariant();

        try
        {
            var payload = new Dictionary<string, object?>
            {
                ["deviceToken"] = deviceToken,
                ["requestId"] = requestId,
                ["launcherEdition"] = launcherEdition,
            };
            // characterId is sent only when positive. Null, zero and negative values leave the key
            // out, and the server then receives no character.
            if (characterId is > 0) payload["characterId"] = characterId.Value;
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("launch/reserve"));
            req.Content = new StringContent(JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json");
            // Current was checked at the top and nothing is awaited before this line, so it is
            // still non-null here.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Current.Token);
            using var response = await http.SendAsync(req, ct);
            // The body is read before the status checks. The 401 and 404 branches depend only on
            // the status code, whatever the body says.
            JsonElement? json = await Read(response, ct);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A rejected token ends the whole session, including the remembered entry.
                ForgetSession();
                return new LaunchPermitResult(false, "Sesja wygasla", null);
            }
            // A 404 sets EndpointMissing, so callers can tell a portal without this endpoint apart
            // from a refused reservation.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new LaunchPermitResult(false, "Portal nie obsluguje jeszcze rezerwacji startu.", null, EndpointMissing: true);
            if (json is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                var permit = Str(body, "permit");
                var startId = Str(body, "startId");
                // Both permit and startId must be non-empty strings, or the reply counts as a
                // failure.
                if (!string.IsNullOrEmpty(permit) && !string.IsNullOrEmpty(startId))
                {
                    // reservationId and expiresIn default to 0 when absent, non-numeric, or too
                    // large for an int.
                    var reservationId = body.TryGetProperty("reservationId", out var rid)
                        && rid.ValueKind == JsonValueKind.Number && rid.TryGetInt32(out var value) ? value : 0;
                    var expiresIn = body.TryGetProperty("expiresIn", out var exp)
                        && exp.ValueKind == JsonValueKind.Number && exp.TryGetInt32(out var seconds) ? seconds : 0;
                    // The requestId echoed by the server takes priority; the caller's value is
                    // used only if the reply has none.
                    return new LaunchPermitResult(true, "", new LaunchPermit(permit!, startId!,
                        Str(body, "requestId") ?? requestId, reservationId, expiresIn));
                }
            }
            return new LaunchPermitResult(false, Str(json, "errorMessage") ?? "Nie mozna zarezerwowac startu gry.", null);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport failures also set EndpointMissing, the same flag as a 404.
            return new LaunchPermitResult(false, "Nie można połączyć z serwerem.", null, EndpointMissing: true);
        }
    }

    /// <summary>Best-effort notification that a reservation will not be consumed.</summary>
    public async Task ReleaseLaunchAsync(string requestId, CancellationToken ct = default)
    {
        // Does nothing without a session or a request id. The reply is discarded, so failures are
        // silent.
        if (Current is null || string.IsNullOrWhiteSpace(requestId)) return;
        await Post("launch/release", JsonSerializer.Serialize(new { requestId }), ct);
    }

    public async Task<AuthResult> RefreshCharactersAsync(CancellationToken ct = default)
    {
        // Without a session Post returns null, and the connection message is returned.
        var json = await Post("characters", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // Characters is replaced from the reply, and so is MountReward. Wheel, Referral and
            // IsAdmin are updated only when the reply carries their parts.
            ApplyAccountPayload(body);
            return new AuthResult(true, "", Current);
        }
        return new AuthResult(false, Str(json, "errorMessage") ?? "Nie można połączyć z serwerem.", null);
    }

    public async Task<AuthResult> CreateCharacterAsync(string name, string sex, string vocation, CancellationToken ct = default)
    {
        // The name is trimmed before both the empty check and sending. Sex must be exactly "male"
        // or "female", and vocation one of StarterVocations.
        name = (name ?? "").Trim();
        if (name.Length == 0) return new AuthResult(false, "Podaj imie postaci.", null);
        if (sex is not ("male" or "female")) return new AuthResult(false, "Wybierz plec.", null);
        if (!StarterVocations.Contains(vocation)) return new AuthResult(false, "Wybierz profesje.", null);
        var json = await Post("characters/create", JsonSerializer.Serialize(new { name, sex, vocation }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // The reply is applied as a full account payload, so a success reply without a
            // "characters" array empties Characters.
            ApplyAccountPayload(body);
            return new AuthResult(true, "", Current);
        }
        return new AuthResult(false, Str(json, "errorMessage") ?? "Nie mozna utworzyc postaci.", null);
    }

    public async Task<(bool ok, string error, MountRewardInfo? reward)> ClaimMountAsync(int characterId, CancellationToken ct = default)
    {
        var json = await Post("mount/claim", JsonSerializer.Serialize(new { characterId }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // MountReward is replaced by whatever the reply holds, and becomes null if it has no
            // "mountReward" object, even though the claim succeeded.
            MountReward = ParseMountReward(body);
            return (true, "", MountReward);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna odebrac mounta.", null);
    }

    public async Task<(bool ok, string error, WheelStatusInfo? wheel)> RefreshWheelAsync(CancellationToken ct = default)
    {
        var json = await Post("wheel/status", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // An ok reply without a "wheel" object sets Wheel to null and still reports success.
            Wheel = ParseWheelStatus(body, "wheel");
            return (true, "", Wheel);
        }
        return (false, Str(json, "errorMessage") ?? "Nie można połączyć z serwerem.", null);
    }

    public async Task<(bool ok, string error, WheelSpinResult? spin)> SpinWheelAsync(CancellationToken ct = default)
    {
        var json = await Post("wheel/spin", "{}", ct);
        // Success also requires a "wheel" object in the reply; an ok flag alone counts as a
        // failure here.
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("wheel", out var w) && w.ValueKind == JsonValueKind.Object)
        {
            // Missing prize fields become "" and missing counters become 0.
            var spin = new WheelSpinResult(
                Str(w, "prizeKey") ?? "", Str(w, "prizeLabel") ?? "",
                IntOf(w, "points"), IntOf(w, "spinsLeft"), IntOf(w, "spinsTotal"));
            // Patches only the counters of an already loaded Wheel and keeps its segments. With
            // spinsTotal 5 and spinsLeft 3, SpinsUsed becomes 2. If Wheel was never loaded, it
            // stays null.
            if (Wheel != null)
                Wheel = Wheel with { SpinsUsed = spin.SpinsTotal - spin.SpinsLeft, SpinsLeft = spin.SpinsLeft, SpinsTotal = spin.SpinsTotal };
            return (true, "", spin);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna zakrecic kolem.", null);
    }

    public async Task<(bool ok, string error, AccountProfile? profile)> FetchProfileAsync(CancellationToken ct = default)
    {
        var json = await Post("profile", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "", ParseProfile(body));
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac profilu.", null);
    }

    public async Task<(bool ok, string error, AccountProfile? profile)> FetchPublicProfileAsync(string name, CancellationToken ct = default)
    {
        // A blank name is rejected without a request. Otherwise the name is sent as given,
        // untrimmed.
        if (string.IsNullOrWhiteSpace(name)) return (false, "Podaj nazwe gracza.", null);
        var json = await Post("profile/view", JsonSerializer.Serialize(new { name }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "", ParseProfile(body));
        return (false, Str(json, "errorMessage") ?? "Nie znaleziono gracza.", null);
    }

    public async Task<(bool ok, string error)> UpdateProfileAsync(string bio, string privacy, CancellationToken ct = default)
    {
        // bio and privacy are passed through without local checks; the server decides what is
        // valid.
        var json = await Post("profile/update", JsonSerializer.Serialize(new { bio, privacy }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna zaktualizowac profilu.");
    }

    public async Task<(bool ok, string error, string? avatarUrl)> UpdateAvatarAsync(string avatarId, CancellationToken ct = default)
    {
        var json = await Post("profile/avatar", JsonSerializer.Serialize(new { avatarId }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "", Str(body, "avatarUrl"));
        return (false, Str(json, "errorMessage") ?? "Nie mozna zmienic awatara.", null);
    }

    private static AccountProfile ParseProfile(JsonElement json)
    {
        // Accepts the profile nested under "profile" or spread across the top level of the reply.
        var src = json.TryGetProperty("profile", out var p) && p.ValueKind == JsonValueKind.Object ? p : json;
        var achievements = new List<Achievement>();
        if (src.TryGetProperty("achievements", out var ach) && ach.ValueKind == JsonValueKind.Array)
            foreach (var a in ach.EnumerateArray())
            {
                // Achievements that are not objects, or that lack a non-empty string id, are
                // skipped. The display name falls back to the id.
                if (a.ValueKind != JsonValueKind.Object) continue;
                var id = Str(a, "id");
                if (string.IsNullOrEmpty(id)) continue;
                achievements.Add(new Achievement(
                    id!,
                    Str(a, "name") ?? id!,
                    Str(a, "description") ?? "",
                    Str(a, "iconUrl"),
                    Str(a, "unlockedAt")));
            }
        // Characters are parsed with the same rules as the account list; the list is empty when
        // the key is absent.
        var characters = src.TryGetProperty("characters", out _) ? ParseCharacters(src) : [];
        // Boolean flags are true only for a JSON true. Privacy defaults to "public", and numeric
        // fields default to 0.
        return new AccountProfile(
            Str(src, "name") ?? "",
            Str(src, "avatarUrl"),
            Str(src, "bio"),
            IntOf(src, "level"),
            IntOf(src, "xp"),
            IntOf(src, "xpNext"),
            Str(src, "createdAt"),
            src.TryGetProperty("isPremium", out var prem) && prem.ValueKind == JsonValueKind.True,
            src.TryGetProperty("isOnline", out var on) && on.ValueKind == JsonValueKind.True,
            achievements,
            characters,
            Str(src, "privacy") ?? "public",
            src.TryGetProperty("isOwn", out var own) && own.ValueKind == JsonValueKind.True,
            IntOf(src, "premiumDays"));
    }

    public async Task<(bool ok, string error, IReadOnlyList<GuildListItem> guilds)> FetchGuildsAsync(CancellationToken ct = default)
    {
        var json = await Post("guilds", "{}", ct);
        // Success here is decided by the presence of a "guilds" array, not by the ok flag that
        // most other calls check.
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("guilds", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var list = new List<GuildListItem>();
            foreach (var g in arr.EnumerateArray())
                list.Add(new GuildListItem(IntOf(g, "id"), Str(g, "name") ?? "", Str(g, "role") ?? "", IntOf(g, "members")));
            return (true, "", list);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac listy gildii.", []);
    }

    public async Task<(bool ok, string error, GuildDetail? detail)> FetchGuildDetailAsync(int guildId, CancellationToken ct = default)
    {
        var json = await Post("guilds/detail", JsonSerializer.Serialize(new { guildId }), ct);
        // The detail is parsed only when the reply has ok true.
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "", ParseGuildDetail(body));
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac danych gildii.", null);
    }

    /// <summary>
    /// This call and the guild mutations below check only the ok flag and change nothing cached on
    /// this object.
    /// </summary>
    public async Task<(bool ok, string error)> CreateGuildAsync(string name, CancellationToken ct = default)
    {
        // The name is sent exactly as given; there is no local trim or emptiness check.
        var json = await Post("guilds/create", JsonSerializer.Serialize(new { name }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna utworzyc gildii.");
    }

    public async Task<(bool ok, string error)> InviteToGuildAsync(int guildId, string playerName, CancellationToken ct = default)
    {
        var json = await Post("guilds/invite", JsonSerializer.Serialize(new { guildId, playerName }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna zaprosic gracza.");
    }

    public async Task<(bool ok, string error)> RespondGuildInviteAsync(int inviteId, bool accept, CancellationToken ct = default)
    {
        // accept true or false is sent as a JSON boolean together with the invite id.
        var json = await Post("guilds/invite/respond", JsonSerializer.Serialize(new { inviteId, accept }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna odpowiedziec na zaproszenie.");
    }

    public async Task<(bool ok, string error)> RemoveGuildMemberAsync(int guildId, string playerName, CancellationToken ct = default)
    {
        var json = await Post("guilds/member/remove", JsonSerializer.Serialize(new { guildId, playerName }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna usunac czlonka.");
    }

    public async Task<(bool ok, string error)> ChangeGuildRoleAsync(int guildId, string playerName, string role, CancellationToken ct = default)
    {
        // The role string goes to the server unchecked.
        var json = await Post("guilds/member/role", JsonSerializer.Serialize(new { guildId, playerName, role }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna zmienic roli.");
    }

    public async Task<(bool ok, string error)> UpdateGuildAsync(int guildId, string description, string motd, CancellationToken ct = default)
    {
        var json = await Post("guilds/update", JsonSerializer.Serialize(new { guildId, description, motd }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna zaktualizowac gildii.");
    }

    private static GuildDetail ParseGuildDetail(JsonElement json)
    {
        // Accepts the guild nested under "guild" or at the top level, the same way ParseProfile
        // treats "profile".
        var src = json.TryGetProperty("guild", out var g) && g.ValueKind == JsonValueKind.Object ? g : json;
        var members = new List<GuildMember>();
        // Member role defaults to "member", and isOnline and isMine are true only for a JSON true.
        if (src.TryGetProperty("members", out var mem) && mem.ValueKind == JsonValueKind.Array)
            foreach (var m in mem.EnumerateArray())
                members.Add(new GuildMember(
                    Str(m, "name") ?? "",
                    Str(m, "role") ?? "member",
                    IntOf(m, "level"),
                    Str(m, "vocation") ?? "",
                    m.TryGetProperty("isOnline", out var on) && on.ValueKind == JsonValueKind.True,
                    Str(m, "joinedAt"),
                    m.TryGetProperty("isMine", out var mine) && mine.ValueKind == JsonValueKind.True));
        var invites = new List<GuildInvite>();
        // Invite direction defaults to "incoming" when the server omits it.
        if (src.TryGetProperty("invites", out var inv) && inv.ValueKind == JsonValueKind.Array)
            foreach (var i in inv.EnumerateArray())
                invites.Add(new GuildInvite(
                    IntOf(i, "id"),
                    Str(i, "playerName") ?? "",
                    Str(i, "invitedBy") ?? "",
                    Str(i, "createdAt"),
                    Str(i, "direction") ?? "incoming"));
        // A missing guild id or member count becomes 0. Nullable text fields stay null rather than
        // "".
        return new GuildDetail(
            IntOf(src, "id"),
            Str(src, "name") ?? "",
            Str(src, "description"),
            Str(src, "motd"),
            Str(src, "ownerName") ?? "",
            IntOf(src, "memberCount"),
            Str(src, "createdAt"),
            Str(src, "myRole"),
            members,
            invites);
    }

    public async Task<(bool ok, string error, IReadOnlyList<FriendEntry> friends)> FetchFriendsAsync(CancellationToken ct = default)
    {
        var json = await Post("friends", "{}", ct);
        // Like FetchGuildsAsync, success depends on the "friends" array and not on the ok flag.
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("friends", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var list = new List<FriendEntry>();
            foreach (var f in arr.EnumerateArray())
                list.Add(new FriendEntry(
                    Str(f, "name") ?? "",
                    f.TryGetProperty("isOnline", out var on) && on.ValueKind == JsonValueKind.True,
                    Str(f, "addedAt")));
            return (true, "", list);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac listy znajomych.", []);
    }

    public async Task<(bool ok, string error, IReadOnlyList<FriendInviteEntry> invites)> FetchFriendInvitesAsync(CancellationToken ct = default)
    {
        var json = await Post("friends/invites", "{}", ct);
        // Success depends on an "invites" array. Direction defaults to "incoming", matching guild
        // invites.
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("invites", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var list = new List<FriendInviteEntry>();
            foreach (var i in arr.EnumerateArray())
                list.Add(new FriendInviteEntry(
                    IntOf(i, "id"),
                    Str(i, "name") ?? "",
                    Str(i, "direction") ?? "incoming",
                    Str(i, "createdAt")));
            return (true, "", list);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac zaproszen.", []);
    }

    public async Task<(bool ok, string error)> SendFriendInviteAsync(string playerName, CancellationToken ct = default)
    {
        // The player name is sent unchanged, with no trimming or empty check.
        var json = await Post("friends/invite", JsonSerializer.Serialize(new { playerName }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna wyslac zaproszenia.");
    }

    public async Task<(bool ok, string error)> RespondFriendInviteAsync(int inviteId, bool accept, CancellationToken ct = default)
    {
        // The invite id and decision are sent as they are; nothing local changes on either
        // outcome.
        var json = await Post("friends/invite/respond", JsonSerializer.Serialize(new { inviteId, accept }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna odpowiedziec na zaproszenie.");
    }

    public async Task<(bool ok, string error)> RemoveFriendAsync(string playerName, CancellationToken ct = default)
    {
        // Removing a friend does not touch any cached state; callers see the change only by
        // fetching the friend list again.
        var json = await Post("friends/remove", JsonSerializer.Serialize(new { playerName }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna usunac znajomego.");
    }

    public async Task<(bool ok, string error, IReadOnlyList<LauncherMail> messages)> FetchMailboxAsync(string folder, CancellationToken ct = default)
    {
        // The folder string is forwarded unchecked. Success depends on a "messages" array.
        var json = await Post("mailbox", JsonSerializer.Serialize(new { folder }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("messages", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            var list = new List<LauncherMail>();
            // Unlike most parsers here, createdAt defaults to "" rather than null. isRead and
            // isOutgoing are true only for a JSON true.
            foreach (var m in arr.EnumerateArray())
                list.Add(new LauncherMail(
                    IntOf(m, "id"),
                    Str(m, "sender") ?? "",
                    Str(m, "recipient") ?? "",
                    Str(m, "subject") ?? "",
                    Str(m, "body") ?? "",
                    Str(m, "createdAt") ?? "",
                    m.TryGetProperty("isRead", out var rd) && rd.ValueKind == JsonValueKind.True,
                    m.TryGetProperty("isOutgoing", out var outg) && outg.ValueKind == JsonValueKind.True));
            return (true, "", list);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna pobrac skrzynki.", []);
    }

    public async Task<(bool ok, string error)> SendMailAsync(string recipient, string subject, string body, CancellationToken ct = default)
    {
        // The reply variable is named b because body is already a parameter of this method.
        var json = await Post("mailbox/send", JsonSerializer.Serialize(new { recipient, subject, body }), ct);
        if (json is { ValueKind: JsonValueKind.Object } b && b.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna wyslac wiadomosci.");
    }

    /// <summary>
    /// The reply is ignored, so a failed mark-as-read is silent.
    /// </summary>
    public async Task MarkMailReadAsync(int messageId, CancellationToken ct = default)
        => await Post("mailbox/read", JsonSerializer.Serialize(new { messageId }), ct);

    public async Task<(bool ok, string error)> ChangePasswordAsync(string oldPassword, string newPassword, CancellationToken ct = default)
    {
        // The old and new passwords are sent together, and only the server checks the old one.
        var json = await Post("account/password", JsonSerializer.Serialize(new { oldPassword, newPassword }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // The in-memory password changes whenever a session exists.
            if (Current != null)
            {
                var saved = store.Load();
                // The remembered entry is rewritten only if its token matches the live session.
                // This keeps a session that was not remembered from becoming remembered by a
                // password change.
                var wasSaved = !string.IsNullOrEmpty(saved) && saved.Split('\n')[0] == Current.Token;
                Password = newPassword;
                if (wasSaved) store.Save(Current.Token + "\n" + newPassword);
            }
            return (true, "");
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna zmienic hasla.");
    }

    public async Task<(bool ok, string error)> ChangeEmailAsync(string newEmail, string password, CancellationToken ct = default)
    {
        // The session's account name is not updated after an email change.
        var json = await Post("account/email", JsonSerializer.Serialize(new { newEmail, password }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna zmienic e-mail.");
    }

    public async Task<(bool ok, int coins, string? shopUrl)> FetchDonateInfoAsync(CancellationToken ct = default)
    {
        var json = await Post("donate/info", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, IntOf(body, "coins"), Str(body, "shopUrl"));
        // Failure returns 0 coins and no message, so only the ok flag separates a failed call from
        // an empty balance.
        return (false, 0, null);
    }

    /// <summary>Wysyła wiadomość kontaktową; działa też bez sesji.</summary>
    public async Task<(bool ok, string error)> SendContactAsync(string name, string email, string message, CancellationToken ct = default)
    {
        // Builds its own request instead of using Post, so it works without a session, which Post
        // would refuse.
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url("contact"));
            req.Content = new StringContent(JsonSerializer.Serialize(new
            {
                name,
                email,
                message,
                source = "launcher"
            }), Encoding.UTF8, "application/json");
            // The bearer token is attached only when logged in. A 401 here does not run
            // ForgetSession.
            if (Current != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Current.Token);
            using var r = await http.SendAsync(req, ct);
            JsonElement? json = await Read(r, ct);
            if (json is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                return (true, "");
            return (false, Str(json, "errorMessage") ?? "Nie mozna wyslac wiadomosci");
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return (false, "Nie można połączyć z serwerem");
        }
    }

    public async Task<(bool ok, string error, string? token)> IssueMultiLaunchTokenAsync(CancellationToken ct = default)
    {
        var json = await Post("multi-launch/issue", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // An ok reply without a token string counts as a failure.
            var t = Str(body, "token");
            if (!string.IsNullOrEmpty(t)) return (true, "", t);
        }
        return (false, Str(json, "errorMessage") ?? "Nie mozna wydac tokenu.", null);
    }

    public async Task<MultiLaunchResult> ValidateMultiLaunchAsync(string token, CancellationToken ct = default)
    {
        // Every failure path reports 2 as the instance limit and a null expiry.
        if (string.IsNullOrWhiteSpace(token))
            return new MultiLaunchResult(false, false, "Podaj token multi-klienta.", 2, null);
        var json = await Post("multi-launch/validate", JsonSerializer.Serialize(new { token }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            var allowed = body.TryGetProperty("allowMulti", out var am) && am.ValueKind == JsonValueKind.True;
            // maxInstances falls back to 2 when absent or not a number.
            var max = body.TryGetProperty("maxInstances", out var mx) && mx.ValueKind == JsonValueKind.Number ? mx.GetInt32() : 2;
            var expires = Str(body, "expiresAt");
            // An ok reply with allowMulti not true is still a successful call, but it carries
            // allowed false and an explanatory message.
            return new MultiLaunchResult(
                true,
                allowed,
                allowed ? "" : "Token nieuprawnia do drugiego klienta.",
                max,
                expires);
        }
        return new MultiLaunchResult(false, false, Str(json, "errorMessage") ?? "Nie mozna sprawdzic tokenu.", 2, null);
    }

    public async Task<BetaStatusResult> GetBetaAccessStatusAsync(CancellationToken ct = default)
    {
        var json = await Post("beta-access/status", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return new BetaStatusResult(true, "", ParseBetaStatus(body));
        return new BetaStatusResult(false, Str(json, "errorMessage") ?? "Nie mozna pobrac statusu bety.");
    }

    public async Task<BetaRequestSubmitResult> RequestBetaAccessAsync(int characterId, string message, CancellationToken ct = default)
    {
        // A non-positive character id is rejected locally, and a null message is sent as "".
        if (characterId <= 0) return new BetaRequestSubmitResult(false, "Wybierz postac.");
        var json = await Post("beta-access/request", JsonSerializer.Serialize(new { characterId, message = message ?? "" }), ct);
        // Success needs a "request" property. ParseBetaRequest can still return null if that
        // request lacks a numeric id.
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("request", out var req))
            return new BetaRequestSubmitResult(true, "", ParseBetaRequest(req));
        // The server's "code" string is passed through so callers can branch on it, apart from the
        // message text.
        return new BetaRequestSubmitResult(false,
            Str(json, "errorMessage") ?? "Nie mozna wyslac zgloszenia.", null, Str(json, "code"));
    }

    public async Task<WhitelistSettingsResult> GetWhitelistSettingsAsync(CancellationToken ct = default)
    {
        // Every failure, network errors included, defaults to the same permissions message when
        // the server sends no errorMessage.
        var json = await Post("admin/whitelist/settings", "{}", ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return new WhitelistSettingsResult(true, "", ParseSettings(body));
        return new WhitelistSettingsResult(false,
            Str(json, "errorMessage") ?? "Brak uprawnien.", null, Str(json, "code"));
    }

    public async Task<WhitelistSettingsResult> SetWhitelistModeAsync(
        bool enabled, string reason, string requestId, int? expectedRowVersion = null, CancellationToken ct = default)
    {
        // expectedRowVersion and requestId go to the server unchanged; a null row version is
        // serialized as JSON null.
        var json = await Post("admin/whitelist/settings/set", JsonSerializer.Serialize(new
        {
            enabled, reason, requestId, expectedRowVersion
        }), ct);
        // The updated settings are read from the nested "result" object, not from the top level.
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("result", out var result))
            return new WhitelistSettingsResult(true, "", ParseSettings(result));
        return new WhitelistSettingsResult(false,
            Str(json, "errorMessage") ?? "Nie mozna zmienic ustawienia.", null, Str(json, "code"));
    }

    public async Task<WhitelistListResult> ListWhitelistAsync(
        string? status = null, int limit = 25, int offset = 0, CancellationToken ct = default)
    {
        // A null status is sent as JSON null. limit and offset are forwarded without bounds
        // checks.
        var json = await Post("admin/whitelist/list", JsonSerializer.Serialize(new { status, limit, offset }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            return new WhitelistListResult(true, "", items.EnumerateArray().Select(ParseGrant)
                .Where(g => g != null).Select(g => g!).ToList());
        return new WhitelistListResult(false, Str(json, "errorMessage") ?? "Nie mozna pobrac listy.");
    }

    public async Task<WhitelistLookupResult> LookupWhitelistAccountsAsync(string query, CancellationToken ct = default)
    {
        // The query goes out untrimmed. Lookup matches without a numeric accountId are dropped.
        var json = await Post("admin/whitelist/lookup", JsonSerializer.Serialize(new { query }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("results", out var results) && results.ValueKind == JsonValueKind.Array)
            return new WhitelistLookupResult(true, "", results.EnumerateArray().Select(ParseLookupMatch)
                .Where(m => m != null).Select(m => m!).ToList());
        return new WhitelistLookupResult(false, Str(json, "errorMessage") ?? "Nie mozna wyszukac konta.");
    }

    /// <summary>
    /// Grant, revoke, suspend and restore share ParseGrantResult. Only their endpoint and payload
    /// differ.
    /// </summary>
    public async Task<WhitelistGrantResult> GrantWhitelistAsync(
        int accountId, bool launcherAccess, bool gameAccess, long? validFrom, long? expiresAt,
        string reason, string requestId, int? expectedRowVersion = null, CancellationToken ct = default)
        => ParseGrantResult(await Post("admin/whitelist/grant", JsonSerializer.Serialize(new
        { accountId, launcherAccess, gameAccess, validFrom, expiresAt, reason, requestId, expectedRowVersion }), ct));

    public async Task<WhitelistGrantResult> RevokeWhitelistAsync(
        int accountId, string reason, string requestId, int? expectedRowVersion = null, CancellationToken ct = default)
        => ParseGrantResult(await Post("admin/whitelist/revoke", JsonSerializer.Serialize(new
        { accountId, reason, requestId, expectedRowVersion }), ct));

    public async Task<WhitelistGrantResult> SuspendWhitelistAsync(
        int accountId, string reason, string requestId, int? expectedRowVersion = null, CancellationToken ct = default)
        => ParseGrantResult(await Post("admin/whitelist/suspend", JsonSerializer.Serialize(new
        { accountId, reason, requestId, expectedRowVersion }), ct));

    public async Task<WhitelistGrantResult> RestoreWhitelistAsync(
        int accountId, string reason, string requestId, int? expectedRowVersion = null, CancellationToken ct = default)
        => ParseGrantResult(await Post("admin/whitelist/restore", JsonSerializer.Serialize(new
        { accountId, reason, requestId, expectedRowVersion }), ct));

    public async Task<BetaQueueResult> ListBetaRequestQueueAsync(int limit = 25, int offset = 0, CancellationToken ct = default)
    {
        // Queue entries without a numeric id are dropped.
        var json = await Post("admin/whitelist/requests/list", JsonSerializer.Serialize(new { limit, offset }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("items", out var items) && items.ValueKind == JsonValueKind.Array)
            return new BetaQueueResult(true, "", items.EnumerateArray().Select(ParseBetaRequest)
                .Where(r => r != null).Select(r => r!).ToList());
        return new BetaQueueResult(false, Str(json, "errorMessage") ?? "Nie mozna pobrac kolejki.");
    }

    /// <summary>
    /// launcherAccess and gameAccess default to true, so an approval without explicit flags grants
    /// both.
    /// </summary>
    public async Task<BetaDecisionResult> ApproveBetaRequestAsync(
        int betaRequestId, string reason, string requestId,
        bool launcherAccess = true, bool gameAccess = true, long? expiresAt = null,
        int? expectedRowVersion = null, CancellationToken ct = default)
    {
        var json = await Post("admin/whitelist/requests/approve", JsonSerializer.Serialize(new
        {
            betaRequestId, reason, requestId, launcherAccess, gameAccess, expiresAt, expectedRowVersion
        }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // The grant sits twice nested, as grant.grant, and either part may be missing. A
            // successful approval can therefore return null for the grant or for the request.
            return new BetaDecisionResult(true, "",
                body.TryGetProperty("grant", out var graw) && graw.TryGetProperty("grant", out var gg)
                    ? ParseGrant(gg) : null,
                body.TryGetProperty("request", out var rq) ? ParseBetaRequest(rq) : null);
        }
        return new BetaDecisionResult(false,
            Str(json, "errorMessage") ?? "Nie mozna zaakceptowac zgloszenia.",
            null, null, Str(json, "code"));
    }

    public async Task<BetaRequestSubmitResult> RejectBetaRequestAsync(
        int betaRequestId, string publicReason, string internalNote, string requestId,
        int? expectedRowVersion = null, CancellationToken ct = default)
    {
        // Both the public reason and the internal note are sent. The updated request is read from
        // "request".
        var json = await Post("admin/whitelist/requests/reject", JsonSerializer.Serialize(new
        { betaRequestId, publicReason, internalNote, requestId, expectedRowVersion }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("request", out var req))
            return new BetaRequestSubmitResult(true, "", ParseBetaRequest(req));
        return new BetaRequestSubmitResult(false,
            Str(json, "errorMessage") ?? "Nie mozna odrzucic zgloszenia.", null, Str(json, "code"));
    }

    public async Task<(bool ok, string error)> AllowBetaReapplyAsync(int accountId, string reason, CancellationToken ct = default)
    {
        // Only the ok flag matters; the account id and reason are sent unchanged.
        var json = await Post("admin/whitelist/requests/allow-reapply", JsonSerializer.Serialize(new { accountId, reason }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            return (true, "");
        return (false, Str(json, "errorMessage") ?? "Nie mozna odblokowac ponownego zgloszenia.");
    }

    /// <summary>
    /// Success needs ok true plus result.grant. A grant without a numeric accountId still succeeds,
    /// with a null grant.
    /// </summary>
    private static WhitelistGrantResult ParseGrantResult(JsonElement? json)
    {
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True
            && body.TryGetProperty("result", out var result) && result.TryGetProperty("grant", out var grant))
            return new WhitelistGrantResult(true, "", ParseGrant(grant));
        return new WhitelistGrantResult(false,
            Str(json, "errorMessage") ?? "Nie mozna zapisac whitelisty.", null, Str(json, "code"));
    }

    private static BetaAccessStatusInfo ParseBetaStatus(JsonElement j)
    {
        // The request is parsed only when "request" is an object. Null means the account has no
        // request on record.
        BetaRequestInfo? request = j.TryGetProperty("request", out var r) && r.ValueKind == JsonValueKind.Object
            ? ParseBetaRequest(r) : null;
        var canRequest = j.TryGetProperty("canRequest", out var cr) && cr.ValueKind == JsonValueKind.True;
        var blocked = j.TryGetProperty("reapplyBlocked", out var bl) && bl.ValueKind == JsonValueKind.True;
        // nextRequestAt stays null when absent, unlike LongOf's 0.
        var nextAt = LongOrNull(j, "nextRequestAt");
        return new BetaAccessStatusInfo(request, canRequest, blocked, nextAt);
    }

    private static BetaRequestInfo? ParseBetaRequest(JsonElement j)
    {
        // A numeric "id" is the one required field; anything else makes the entry invalid and
        // yields null.
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("id", out var idEl) || idEl.ValueKind != JsonValueKind.Number)
            return null;
        // Status defaults to "pending". createdAt falls back to 0, but reviewedAt stays null, so
        // an unreviewed request can be recognised.
        return new BetaRequestInfo(
            idEl.GetInt32(),
            IntOf(j, "accountId"),
            IntOf(j, "characterId"),
            Str(j, "characterName"),
            Str(j, "message"),
            Str(j, "status") ?? "pending",
            LongOf(j, "createdAt"),
            LongOrNull(j, "reviewedAt"),
            Str(j, "publicReason"),
            IntOf(j, "rowVersion"));
    }

    private static WhitelistGrantInfo? ParseGrant(JsonElement j)
    {
        // A numeric accountId is the one required field.
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("accountId", out var aid) || aid.ValueKind != JsonValueKind.Number)
            return null;
        // Access flags are true only for a JSON true. validFrom and expiresAt keep null when
        // absent.
        return new WhitelistGrantInfo(
            aid.GetInt32(),
            Str(j, "status") ?? "",
            j.TryGetProperty("launcherAccess", out var la) && la.ValueKind == JsonValueKind.True,
            j.TryGetProperty("gameAccess", out var ga) && ga.ValueKind == JsonValueKind.True,
            LongOrNull(j, "validFrom"),
            LongOrNull(j, "expiresAt"),
            Str(j, "reason"),
            IntOf(j, "rowVersion"),
            LongOf(j, "updatedAt"));
    }

    /// <summary>
    /// Settings never fail to parse; missing fields give enabled false and zeros.
    /// </summary>
    private static WhitelistSettingsInfo ParseSettings(JsonElement j)
        => new(
            j.TryGetProperty("enabled", out var e) && e.ValueKind == JsonValueKind.True,
            LongOf(j, "policyEpoch"),
            IntOf(j, "rowVersion"),
            LongOf(j, "updatedAt"));

    private static WhitelistAccountMatch? ParseLookupMatch(JsonElement j)
    {
        // Matches need a numeric accountId.
        if (j.ValueKind != JsonValueKind.Object || !j.TryGetProperty("accountId", out var aid) || aid.ValueKind != JsonValueKind.Number)
            return null;
        var names = new List<(int, string)>();
        if (j.TryGetProperty("characters", out var ch) && ch.ValueKind == JsonValueKind.Array)
            foreach (var c in ch.EnumerateArray())
                if (c.ValueKind == JsonValueKind.Object && Str(c, "name") is { Length: > 0 } n)
                    names.Add((IntOf(c, "id"), n));
        return new WhitelistAccountMatch(aid.GetInt32(), Str(j, "login") ?? "", Str(j, "email"), IntOf(j, "type"), names);
    }

    /// <summary>
    /// Returns 0 for missing, non-numeric or non-integral values, and for values beyond the long
    /// range.
    /// </summary>
    private static long LongOf(JsonElement json, string name)
        => json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : 0L;

    /// <summary>
    /// Like LongOf, but null for an absent or unusable value, so callers can tell "missing" from 0.
    /// </summary>
    private static long? LongOrNull(JsonElement json, string name)
        => json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt64(out var v) ? v : null;

    /// <summary>Autoryzowany POST do API launchera; null gdy brak sesji lub przy wyjątku sieciowym.</summary>
    private async Task<JsonElement?> Post(string name, string body, CancellationToken ct)
    {
        // Without a session nothing is sent. Callers then see null and fall back to their own
        // default error text.
        if (Current == null) return null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url(name));
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Current.Token);
            using var r = await http.SendAsync(req, ct);
            // The body is read before the status check, so a 401 reply's errorMessage still
            // reaches the caller.
            var json = await Read(r, ct);
            if (r.StatusCode == HttpStatusCode.Unauthorized)
            {
                // A 401 ends the session, but the parsed body is still returned so the caller can
                // show the server's message.
                ForgetSession();
            }
            return json;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Transport errors, timeouts and malformed JSON all yield null, the same value as "no
            // session".
            return null;
        }
    }

    /// <summary>Drops everything the session held: after logout or when the server answers 401.</summary>
    private void ForgetSession()
    {
        // Resets every cached field to the same value as its initializer, so the object looks
        // freshly constructed.
        Current = null;
        Password = null;
        Characters = [];
        MountReward = null;
        Wheel = null;
        Referral = null;
        IsAdmin = false;
        RequiredLauncherEdition = "beta";
        CanManageRequiredEdition = false;
        BetaLaunchAllowed = true;
        WhitelistAccessKnown = false;
        // Clearing the store also removes a remembered login, so the next start cannot restore
        // this token.
        store.Clear();
    }

    private void ApplyAccountPayload(JsonElement json)
    {
        // Characters and MountReward are always overwritten, even with empty or null values from a
        // partial payload.
        Characters = ParseCharacters(json);
        MountReward = ParseMountReward(json);
        var wheel = ParseWheelStatus(json, "wheel");
        // Wheel and Referral keep their previous values when the payload lacks them.
        if (wheel != null) Wheel = wheel;
        var referral = ParseReferral(json);
        if (referral != null) Referral = referral;
        // IsAdmin is recomputed only when an "account" object is present. For example, type 5
        // makes it true, while type 4 with isAdmin missing makes it false.
        if (json.TryGetProperty("account", out var acc) && acc.ValueKind == JsonValueKind.Object)
            IsAdmin = (acc.TryGetProperty("isAdmin", out var flag) && flag.ValueKind == JsonValueKind.True)
                || (acc.TryGetProperty("type", out var typ) && typ.ValueKind == JsonValueKind.Number && typ.TryGetInt32(out var t) && t >= 5);
    }

    private static ReferralInfo? ParseReferral(JsonElement json)
    {
        // Returns null unless "referral" is an object.
        if (!json.TryGetProperty("referral", out var r) || r.ValueKind != JsonValueKind.Object) return null;
        var code = Str(r, "code");
        var link = Str(r, "link");
        // Both code and link must be non-empty strings, or the whole referral is treated as
        // absent.
        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(link)) return null;
        // invited defaults to 0. referredBy may be null.
        var invited = r.TryGetProperty("invited", out var inv) && inv.ValueKind == JsonValueKind.Number && inv.TryGetInt32(out var v) ? v : 0;
        return new ReferralInfo(code!, link!, invited, Str(r, "referredBy"));
    }

    private static WheelStatusInfo? ParseWheelStatus(JsonElement json, string property)
    {
        // The property name is a parameter, but every call here passes "wheel".
        if (!json.TryGetProperty(property, out var w) || w.ValueKind != JsonValueKind.Object) return null;
        var segments = new List<WheelSegment>();
        if (w.TryGetProperty("segments", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var s in arr.EnumerateArray())
            {
                // Segments that are not objects, or that lack a non-empty key, are skipped. The
                // label falls back to the key.
                if (s.ValueKind != JsonValueKind.Object) continue;
                var key = Str(s, "key");
                if (string.IsNullOrEmpty(key)) continue;
                segments.Add(new WheelSegment(key!, Str(s, "label") ?? key!, IntOf(s, "points")));
            }
        // Counters default to 0, and the segments list is empty when the "segments" array is
        // missing.
        return new WheelStatusInfo(IntOf(w, "spinsTotal"), IntOf(w, "spinsUsed"), IntOf(w, "spinsLeft"), segments);
    }

    /// <summary>
    /// Returns 0 for missing, non-numeric, fractional or out-of-range values; for example, 1.5 and
    /// 3000000000 both give 0.
    /// </summary>
    private static int IntOf(JsonElement json, string name)
        => json.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;

    private static MountRewardInfo? ParseMountReward(JsonElement json)
    {
        // Returns null unless "mountReward" is an object.
        if (!json.TryGetProperty("mountReward", out var r) || r.ValueKind != JsonValueKind.Object)
            return null;
        // eligible and claimed are true only for a JSON true.
        var eligible = r.TryGetProperty("eligible", out var e) && e.ValueKind == JsonValueKind.True;
        var claimed = r.TryGetProperty("claimed", out var c) && c.ValueKind == JsonValueKind.True;
        // mountId and characterId stay null when absent, non-numeric, or outside the int range.
        int? mountId = r.TryGetProperty("mountId", out var mid) && mid.ValueKind == JsonValueKind.Number && mid.TryGetInt32(out var mv) ? mv : null;
        int? charId = r.TryGetProperty("characterId", out var cid) && cid.ValueKind == JsonValueKind.Number && cid.TryGetInt32(out var cv) ? cv : null;
        return new MountRewardInfo(eligible, claimed, mountId, Str(r, "mountName"), charId, Str(r, "pictureUrl"));
    }

    private static IReadOnlyList<CharacterInfo> ParseCharacters(JsonElement json)
    {
        // An absent or non-array "characters" gives an empty list.
        if (!json.TryGetProperty("characters", out var arr) || arr.ValueKind != JsonValueKind.Array)
            return [];
        var list = new List<CharacterInfo>();
        foreach (var c in arr.EnumerateArray())
        {
            // The local function captures the current element c. It is declared before the object
            // check but only called after it.
            int Int(string key) => c.TryGetProperty(key, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0;
            if (c.ValueKind != JsonValueKind.Object) continue;
            var name = Str(c, "name");
            // Characters without a non-empty name string are skipped.
            if (string.IsNullOrEmpty(name)) continue;
            var id = c.TryGetProperty("id", out var idEl) && idEl.ValueKind == JsonValueKind.Number && idEl.TryGetInt32(out var idVal) ? idVal : 0;
            // level defaults to 1, whereas the id and every appearance and skill value below
            // default to 0.
            var level = c.TryGetProperty("level", out var lv) && lv.ValueKind == JsonValueKind.Number && lv.TryGetInt32(out var lvv) ? lvv : 1;
            list.Add(new CharacterInfo(
                id,
                name!,
                level,
                Str(c, "vocation") ?? "",
                Int("looktype"), Int("head"), Int("body"), Int("legs"), Int("feet"),
                Int("addons"), Int("mount"),
                Str(c, "outfitUrl"),
                Int("maglevel"),
                Int("skillFist"), Int("skillClub"), Int("skillSword"),
                Int("skillAxe"), Int("skillDist"), Int("skillShielding"), Int("skillFishing")));
        }
        return list;
    }

    /// <summary>Reads the server-enforced launcher edition required by the account.</summary>
    public async Task<RequiredEditionResult> FetchRequiredEditionAsync(int? characterId = null, CancellationToken ct = default)
    {
        // Without a session it returns failure with an empty message and leaves the cached edition
        // fields untouched.
        if (Current == null)
            return new RequiredEditionResult(false, "", "beta", false, 0);
        try
        {
            // A positive characterId switches to the admin endpoint for that character. Otherwise
            // the account's own endpoint is asked, with an empty JSON body.
            var admin = characterId is > 0;
            var payload = admin ? JsonSerializer.Serialize(new { characterId }) : "{}";
            using var req = new HttpRequestMessage(HttpMethod.Post, Url(admin ? "admin/edition/required" : "edition/required"));
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Current.Token);
            using var r = await http.SendAsync(req, ct);
            JsonElement? json = await Read(r, ct);
            // A 401 ends the session here too.
            if (r.StatusCode == HttpStatusCode.Unauthorized)
            {
                ForgetSession();
                return new RequiredEditionResult(false, "Sesja wygasla", "beta", false, 0);
            }
            if (json is { ValueKind: JsonValueKind.Object } body
                && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
            {
                // A missing or empty requiredEdition becomes "beta".
                var edition = Str(body, "requiredEdition");
                if (string.IsNullOrEmpty(edition)) edition = "beta";
                var canManage = body.TryGetProperty("canManageRequiredEdition", out var manage)
                    && manage.ValueKind == JsonValueKind.True;
                // The cached edition fields are set from any successful reply, including an admin
                // lookup for another character.
                RequiredLauncherEdition = edition!;
                CanManageRequiredEdition = canManage;
                // Only a JSON boolean counts as a whitelist decision; a missing, null or numeric
                // launcherAllowed falls into the else branch.
                if (body.TryGetProperty("launcherAllowed", out var allowed)
                    && (allowed.ValueKind == JsonValueKind.True || allowed.ValueKind == JsonValueKind.False))
                {
                    BetaLaunchAllowed = allowed.ValueKind == JsonValueKind.True;
                    WhitelistAccessKnown = true;
                }
                else
                {
                    // Old portals do not have a whitelist decision yet. Keep their global launch working.
                    BetaLaunchAllowed = true;
                    WhitelistAccessKnown = false;
                }
                // updatedAt defaults to 0 when absent or not a 64-bit integer.
                var updatedAt = body.TryGetProperty("updatedAt", out var u) && u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var ts) ? ts : 0;
                return new RequiredEditionResult(true, "", edition!, canManage, updatedAt);
            }
            // Failures report the "beta" defaults without changing the cached fields.
            return new RequiredEditionResult(false, Str(json, "errorMessage") ?? "Nie mozna pobrac wymaganej wersji.", "beta", false, 0);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            return new RequiredEditionResult(false, "Nie można połączyć z serwerem.", "beta", false, 0);
        }
    }

    /// <summary>Stores the server-enforced launcher edition for one character.</summary>
    public async Task<RequiredEditionResult> SetRequiredEditionAsync(int characterId, string edition, CancellationToken ct = default)
    {
        if (Current == null)
            return new RequiredEditionResult(false, "Sesja wygasla", "beta", false, 0);
        // Normalizes the edition before the check, so " Global " is accepted as "global". Only
        // "global" and "beta" pass.
        edition = (edition ?? "").Trim().ToLowerInvariant();
        if (edition is not ("global" or "beta"))
            return new RequiredEditionResult(false, "Wybierz wersje global albo beta.", "beta", false, 0);
        var json = await Post("admin/edition/set", JsonSerializer.Serialize(new { characterId, edition }), ct);
        if (json is { ValueKind: JsonValueKind.Object } body
            && body.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
        {
            // The edition echoed by the server takes priority over the value sent.
            var current = Str(body, "requiredEdition") ?? edition;
            RequiredLauncherEdition = current;
            // A successful set proves the account may manage editions, so the flag is set without
            // asking again.
            CanManageRequiredEdition = true;
            var updatedAt = body.TryGetProperty("updatedAt", out var u) && u.ValueKind == JsonValueKind.Number && u.TryGetInt64(out var ts) ? ts : 0;
            return new RequiredEditionResult(true, "", current, true, updatedAt);
        }
        return new RequiredEditionResult(false, Str(json, "errorMessage") ?? "Nie mozna zapisac wymaganej wersji.", "beta", false, 0);
    }

    /// <summary>
    /// Only JsonException is turned into null here. Other errors, such as a network failure while
    /// reading the body, reach the caller's catch block.
    /// </summary>
    private static async Task<JsonElement?> Read(HttpResponseMessage response, CancellationToken ct)
    {
        try { return await response.Content.ReadFromJsonAsync<JsonElement>(ct); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Returns null for a null reply, a non-object, a missing property, or a non-string value; a
    /// numeric field gives null, not its text.
    /// </summary>
    private static string? Str(JsonElement? json, string name)
    {
        if (json is not { ValueKind: JsonValueKind.Object } body || !body.TryGetProperty(name, out var value))
            return null;
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    /// <summary>
    /// Disposing the client also disposes its handler, including one supplied to the constructor.
    /// </summary>
    public void Dispose() => http.Dispose();
}
