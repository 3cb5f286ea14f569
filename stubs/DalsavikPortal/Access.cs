// Stand-in of the Dalsavik portal, which can't be had: required launcher edition, beta access requests and the
// admin whitelist (POST /api/launcher/edition/…, beta-access/…, admin/…), answered from PortalState.
namespace DalsavikPortal;

public static partial class LauncherApi
{
    static object GrantJson(Grant g) => new
    {
        accountId = g.AccountId, status = g.Status, launcherAccess = g.LauncherAccess, gameAccess = g.GameAccess,
        validFrom = g.ValidFrom, expiresAt = g.ExpiresAt, reason = g.Reason, rowVersion = g.RowVersion, updatedAt = g.UpdatedAt,
    };

    static object RequestJson(BetaRequest r) => new
    {
        id = r.Id, accountId = r.AccountId, characterId = r.CharacterId, characterName = r.CharacterName, message = r.Message,
        status = r.Status, createdAt = r.CreatedAt, reviewedAt = r.ReviewedAt, publicReason = r.PublicReason, rowVersion = r.RowVersion,
    };

    static object SettingsJson(WhitelistSettings w) => new { enabled = w.Enabled, policyEpoch = w.PolicyEpoch, rowVersion = w.RowVersion, updatedAt = w.UpdatedAt };

    static IResult? Stale(Call c, int rowVersion)
        => c.IntOrNull("expectedRowVersion") is { } expected && expected != rowVersion
            ? Fail(409, "Dane zmienily sie w miedzyczasie. Odswiez i sprobuj ponownie.", "row_version_conflict") : null;

    static Grant SetGrant(PortalState s, int accountId, string status, string reason, bool? launcher = null, bool? game = null, long? validFrom = null, long? expiresAt = null)
    {
        var g = s.Grants.FirstOrDefault(x => x.AccountId == accountId);
        if (g is null) s.Grants.Add(g = new Grant { AccountId = accountId });
        g.Status = status;
        g.Reason = reason;
        if (launcher is { } l) { g.LauncherAccess = l; g.GameAccess = game ?? false; g.ValidFrom = validFrom; g.ExpiresAt = expiresAt; }
        g.RowVersion++;
        g.UpdatedAt = PortalState.Now;
        return g;
    }

    static (BetaRequest? Last, bool CanRequest, bool Blocked) BetaState(PortalState s, Account a)
    {
        var last = s.BetaRequests.Where(r => r.AccountId == a.Id).MaxBy(r => r.Id);
        var blocked = last?.Status == "rejected" && !a.BetaReapplyAllowed;
        return (last, s.ActiveGrant(a) is null && last?.Status is null or "rejected" or "cancelled" && !blocked, blocked);
    }

    static void MapEditionAndWhitelist(WebApplication app, PortalState s)
    {
        Api(app, s, "edition/required", c => Ok(new
        {
            ok = true, requiredEdition = c.Me.RequiredEdition, canManageRequiredEdition = c.Me.IsAdmin,
            launcherAllowed = s.LauncherAllowed(c.Me), updatedAt = c.Me.EditionUpdatedAt,
        }));
        Api(app, s, "admin/edition/required", c =>
        {
            var ch = s.Characters.FirstOrDefault(x => x.Id == c.Int("characterId"));
            if (ch is null || (ch.AccountId != c.Me.Id && !c.Me.IsAdmin)) return Fail(404, "Nie znaleziono postaci.");
            var owner = s.AccountById(ch.AccountId)!;
            return Ok(new
            {
                ok = true, requiredEdition = ch.RequiredEdition ?? owner.RequiredEdition, canManageRequiredEdition = c.Me.IsAdmin,
                launcherAllowed = s.LauncherAllowed(c.Me), updatedAt = ch.RequiredEdition is null ? owner.EditionUpdatedAt : ch.EditionUpdatedAt,
            });
        });
        Api(app, s, "admin/edition/set", c =>
        {
            var edition = c.Str("edition");
            if (edition is not ("global" or "beta")) return Fail(400, "Wybierz wersje global albo beta.");
            if (s.Characters.FirstOrDefault(x => x.Id == c.Int("characterId")) is not { } ch) return Fail(404, "Nie znaleziono postaci.");
            ch.RequiredEdition = edition;
            ch.EditionUpdatedAt = PortalState.Now;
            return Ok(new { ok = true, requiredEdition = edition, updatedAt = ch.EditionUpdatedAt });
        }, admin: true);

        Api(app, s, "beta-access/status", c =>
        {
            var (last, canRequest, blocked) = BetaState(s, c.Me);
            return Ok(new { ok = true, request = last is null ? null : RequestJson(last), canRequest, reapplyBlocked = blocked, nextRequestAt = (long?)null });
        });
        Api(app, s, "beta-access/request", c =>
        {
            if (c.MyCharacter(c.Int("characterId")) is not { } ch) return Fail(404, "Nie znaleziono postaci.", "character_not_found");
            if (!BetaState(s, c.Me).CanRequest) return Fail(409, "Nie mozesz teraz wyslac zgloszenia.", "request_not_allowed");
            if (c.Str("message").Length > 500) return Fail(400, "Wiadomosc moze miec najwyzej 500 znakow.", "message_too_long");
            var request = new BetaRequest
            {
                Id = s.NextId(), AccountId = c.Me.Id, CharacterId = ch.Id, CharacterName = ch.Name, Message = c.Str("message").Trim(),
                CreatedAt = PortalState.Now, RowVersion = 1,
            };
            s.BetaRequests.Add(request);
            c.Me.BetaReapplyAllowed = false;
            return Ok(new { ok = true, request = RequestJson(request) });
        });

        Api(app, s, "admin/whitelist/settings", c => Ok(new
        {
            ok = true, enabled = s.Whitelist.Enabled, policyEpoch = s.Whitelist.PolicyEpoch, rowVersion = s.Whitelist.RowVersion, updatedAt = s.Whitelist.UpdatedAt,
        }), admin: true);
        Api(app, s, "admin/whitelist/settings/set", c =>
        {
            if (Stale(c, s.Whitelist.RowVersion) is { } stale) return stale;
            s.Whitelist.Enabled = c.Bool("enabled");
            s.Whitelist.PolicyEpoch++;
            s.Whitelist.RowVersion++;
            s.Whitelist.UpdatedAt = PortalState.Now;
            return Ok(new { ok = true, result = SettingsJson(s.Whitelist) });
        }, admin: true);
        Api(app, s, "admin/whitelist/list", c => Ok(new
        {
            ok = true,
            items = s.Grants.Where(g => c.Str("status") is "" || g.Status == c.Str("status"))
                .Skip(Math.Max(0, c.Int("offset"))).Take(Math.Clamp(c.Int("limit"), 1, 100)).Select(GrantJson),
        }), admin: true);
        Api(app, s, "admin/whitelist/lookup", c =>
        {
            var q = c.Str("query").Trim();
            if (q.Length < 2) return Fail(400, "Podaj co najmniej 2 znaki.");
            bool Hit(string text) => text.Contains(q, StringComparison.OrdinalIgnoreCase);
            return Ok(new
            {
                ok = true,
                results = s.Accounts.Where(a => Hit(a.Name) || Hit(a.Email) || s.CharactersOf(a).Any(ch => Hit(ch.Name))).Take(20).Select(a => new
                {
                    accountId = a.Id, login = a.Name, email = a.Email, type = a.Type,
                    characters = s.CharactersOf(a).Select(ch => new { id = ch.Id, name = ch.Name }),
                }),
            });
        }, admin: true);
        Api(app, s, "admin/whitelist/grant", c =>
        {
            if (s.AccountById(c.Int("accountId")) is not { } a) return Fail(404, "Nie znaleziono konta.", "account_not_found");
            if (Stale(c, s.Grants.FirstOrDefault(g => g.AccountId == a.Id)?.RowVersion ?? 0) is { } stale) return stale;
            var grant = SetGrant(s, a.Id, "active", c.Str("reason"), c.Bool("launcherAccess"), c.Bool("gameAccess"), c.LongOrNull("validFrom"), c.LongOrNull("expiresAt"));
            return Ok(new { ok = true, result = new { grant = GrantJson(grant) } });
        }, admin: true);
        foreach (var (action, from, to) in new[] { ("revoke", "", "revoked"), ("suspend", "active", "suspended"), ("restore", "suspended,revoked", "active") })
            Api(app, s, "admin/whitelist/" + action, c =>
            {
                if (s.Grants.FirstOrDefault(g => g.AccountId == c.Int("accountId")) is not { } g) return Fail(404, "To konto nie ma wpisu na whiteliscie.", "grant_not_found");
                if (Stale(c, g.RowVersion) is { } stale) return stale;
                if (from != "" && !from.Split(',').Contains(g.Status)) return Fail(409, "Wpis ma status " + g.Status + ".", "invalid_status");
                return Ok(new { ok = true, result = new { grant = GrantJson(SetGrant(s, g.AccountId, to, c.Str("reason"))) } });
            }, admin: true);

        Api(app, s, "admin/whitelist/requests/list", c => Ok(new
        {
            ok = true,
            items = s.BetaRequests.Where(r => r.Status == "pending").OrderBy(r => r.Id)
                .Skip(Math.Max(0, c.Int("offset"))).Take(Math.Clamp(c.Int("limit"), 1, 100)).Select(RequestJson),
        }), admin: true);
        Api(app, s, "admin/whitelist/requests/approve", c =>
        {
            if (s.BetaRequests.FirstOrDefault(r => r.Id == c.Int("betaRequestId")) is not { } r) return Fail(404, "Nie znaleziono zgloszenia.", "request_not_found");
            if (Stale(c, r.RowVersion) is { } stale) return stale;
            if (r.Status != "pending") return Fail(409, "Zgloszenie zostalo juz rozpatrzone.", "not_pending");
            r.Status = "approved";
            r.ReviewedAt = PortalState.Now;
            r.RowVersion++;
            var grant = SetGrant(s, r.AccountId, "active", c.Str("reason"), c.Bool("launcherAccess"), c.Bool("gameAccess"), null, c.LongOrNull("expiresAt"));
            return Ok(new { ok = true, grant = new { grant = GrantJson(grant) }, request = RequestJson(r) });
        }, admin: true);
        Api(app, s, "admin/whitelist/requests/reject", c =>
        {
            if (s.BetaRequests.FirstOrDefault(r => r.Id == c.Int("betaRequestId")) is not { } r) return Fail(404, "Nie znaleziono zgloszenia.", "request_not_found");
            if (Stale(c, r.RowVersion) is { } stale) return stale;
            if (r.Status != "pending") return Fail(409, "Zgloszenie zostalo juz rozpatrzone.", "not_pending");
            r.Status = "rejected";
            r.ReviewedAt = PortalState.Now;
            r.PublicReason = c.Str("publicReason");
            r.RowVersion++;
            return Ok(new { ok = true, request = RequestJson(r) });
        }, admin: true);
        Api(app, s, "admin/whitelist/requests/allow-reapply", c =>
        {
            if (s.AccountById(c.Int("accountId")) is not { } a) return Fail(404, "Nie znaleziono konta.", "account_not_found");
            a.BetaReapplyAllowed = true;
            return Done;
        }, admin: true);
    }
}
