/*
 * Tests the AuthService calls behind the social panels and the admin whitelist screens. For each
 * call it checks the JSON body sent, the bearer token carried, and how the reply maps to records.
 * Portal is a handler that answers login with a fixed token and every other /api/launcher/ path
 * from a table given per test. SignedInAsync logs in first, so every later call in a test carries
 * that token. Comparing recorded bodies with exact JSON strings fixes property names, order and
 * how nulls are written; comparing parsed replies with records fixes the defaults for fields
 * missing from the JSON.
 */
using System.Net;
using System.Text;
using TelleMex.Core;

namespace TelleMex.Tests;

/// <summary>The core calls behind the social dock (friends, profile, guilds, mailbox) and the admin whitelist section.</summary>
public class SocialAdminTests
{
    /// <summary>
    /// Only the handler sees requests, so this address is never contacted.
    /// </summary>
    private const string Root = "http://127.0.0.1:5000";

    /// <summary>Answers each /api/launcher/&lt;name&gt; with the JSON given for that path and records what was sent.</summary>
    private sealed class Portal(Dictionary<string, (HttpStatusCode Status, string Json)> replies) : HttpMessageHandler
    {
        /// <summary>
        /// A plain list is enough because each test awaits its calls one at a time.
        /// </summary>
        public readonly List<(string Path, string? Auth, string Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            var path = request.RequestUri!.AbsolutePath;
            // Content is read with the null-forgiving operator, so every call here is expected to
            // send a body.
            Seen.Add((path, request.Headers.Authorization?.ToString(), await request.Content!.ReadAsStringAsync(ct)));
            // The login reply is built in. Any other path missing from the table throws
            // KeyNotFoundException from the dictionary.
            var (status, json) = path == "/api/launcher/login"
                ? (HttpStatusCode.OK, """{"ok":true,"token":"tok-9","account":{"name":"Admin","isAdmin":true}}""")
                : replies[path["/api/launcher/".Length..]];
            return new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        }

        /// <summary>
        /// Single throws if the call was made zero times or more than once, so each use also checks
        /// the call count.
        /// </summary>
        public string BodyOf(string name) => Seen.Single(s => s.Path == "/api/launcher/" + name).Body;
    }

    private static async Task<AuthService> SignedInAsync(Portal portal)
    {
        // The Portal handler is passed in so that AuthService sends its requests through it.
        var auth = new AuthService(new Uri(Root), new MemoryTokenStore(), portal);
        Assert.True((await auth.LoginAsync("admin@example.com", "haslo", false)).Ok);
        return auth;
    }

    /// <summary>
    /// Every reply built by this helper has status 200. The refusal test builds its table directly
    /// so it can use another status.
    /// </summary>
    private static Portal With(params (string Name, string Json)[] replies)
        => new(replies.ToDictionary(r => r.Name, r => (HttpStatusCode.OK, r.Json)));

    [Fact]
    public async Task Friends_list_and_a_friends_public_profile()
    {
        var portal = With(
            ("friends", """{"friends":[{"name":"Ala","isOnline":true,"addedAt":"2026-01-02"},{"name":"Bob","isOnline":false}]}"""),
            ("profile/view", """{"ok":true,"profile":{"name":"Ala","level":42,"bio":"Czesc","achievements":[{"id":"a1","name":"Odkrywca"}]}}"""));
        using var auth = await SignedInAsync(portal);

        var (ok, _, friends) = await auth.FetchFriendsAsync();
        var (profileOk, _, profile) = await auth.FetchPublicProfileAsync("Ala");

        Assert.True(ok);
        // The second friend has no addedAt, so that date maps to null.
        Assert.Equal(new[] { new FriendEntry("Ala", true, "2026-01-02"), new FriendEntry("Bob", false, null) }, friends);
        Assert.True(profileOk);
        // The reply gives no privacy value, and Privacy is expected to default to public.
        Assert.Equal(("Ala", 42, "Czesc", "public"), (profile!.Name, profile.Level, profile.Bio, profile.Privacy));
        Assert.Equal("Odkrywca", Assert.Single(profile.Achievements).Name);
        Assert.Equal("""{"name":"Ala"}""", portal.BodyOf("profile/view"));
        // Skip(1) leaves out the login request; every call after it must carry the token from the
        // login reply.
        Assert.All(portal.Seen.Skip(1), s => Assert.Equal("Bearer tok-9", s.Auth));
    }

    [Fact]
    public async Task Guild_tab_reads_the_guilds_and_their_members()
    {
        var portal = With(
            ("guilds", """{"guilds":[{"id":7,"name":"Rycerze Velory","role":"leader","members":3}]}"""),
            ("guilds/detail", """{"ok":true,"guild":{"id":7,"name":"Rycerze Velory","ownerName":"SirGawain","memberCount":3,"members":[{"name":"SirGawain","role":"leader","level":80,"isOnline":true,"isMine":true},{"name":"Perceval","level":20}]}}"""));
        using var auth = await SignedInAsync(portal);

        var (ok, _, guilds) = await auth.FetchGuildsAsync();
        var (detailOk, _, guild) = await auth.FetchGuildDetailAsync(guilds[0].Id);

        Assert.True(ok);
        Assert.Equal(new GuildListItem(7, "Rycerze Velory", "leader", 3), Assert.Single(guilds));
        // The id of the first listed guild, 7, is sent back as guildId.
        Assert.Equal("""{"guildId":7}""", portal.BodyOf("guilds/detail"));
        Assert.True(detailOk);
        Assert.Equal(("SirGawain", 3), (guild!.OwnerName, guild.MemberCount));
        // The second member omits role, isOnline and isMine, which are expected to default to
        // member, false and false.
        Assert.Equal(new[] { ("SirGawain", "leader", true, true), ("Perceval", "member", false, false) },
            guild.Members.Select(m => (m.Name, m.Role, m.IsOnline, m.IsMine)));
    }

    [Fact]
    public async Task Mailbox_is_read_a_message_marked_and_a_new_one_sent()
    {
        var portal = With(
            ("mailbox", """{"messages":[{"id":3,"sender":"Ala","recipient":"Admin","subject":"Hej","body":"Gramy?","createdAt":"2026-02-01 18:00","isRead":false}]}"""),
            ("mailbox/read", """{"ok":true}"""),
            ("mailbox/send", """{"ok":true}"""));
        using var auth = await SignedInAsync(portal);

        var (ok, _, mails) = await auth.FetchMailboxAsync("inbox");
        await auth.MarkMailReadAsync(mails[0].Id);
        var (sent, _) = await auth.SendMailAsync("Ala", "Re: Hej", "Jasne");

        Assert.True(ok);
        // The record's last field has no counterpart in the reply and is expected to be false.
        Assert.Equal(new LauncherMail(3, "Ala", "Admin", "Hej", "Gramy?", "2026-02-01 18:00", false, false), Assert.Single(mails));
        Assert.True(sent);
        // Each call makes exactly one request, in the order the calls were awaited.
        Assert.Equal(new[] { "/api/launcher/login", "/api/launcher/mailbox", "/api/launcher/mailbox/read", "/api/launcher/mailbox/send" }, portal.Seen.Select(s => s.Path));
        Assert.Equal("""{"folder":"inbox"}""", portal.BodyOf("mailbox"));
        Assert.Equal("""{"messageId":3}""", portal.BodyOf("mailbox/read"));
        Assert.Equal("""{"recipient":"Ala","subject":"Re: Hej","body":"Jasne"}""", portal.BodyOf("mailbox/send"));
    }

    [Fact]
    public async Task Whitelist_section_switches_the_mode_finds_an_account_and_changes_its_access()
    {
        // One grant reply is reused below with only its status text swapped, so the suspend,
        // revoke and restore replies differ by status alone.
        const string grant = """{"ok":true,"result":{"grant":{"accountId":12,"status":"active","launcherAccess":true,"gameAccess":true,"reason":"PvP_Farm_Punish","rowVersion":2,"updatedAt":1700000000}}}""";
        var portal = With(
            ("admin/whitelist/settings", """{"ok":true,"enabled":true,"policyEpoch":5,"rowVersion":4,"updatedAt":1700000000}"""),
            ("admin/whitelist/settings/set", """{"ok":true,"result":{"enabled":false,"policyEpoch":6,"rowVersion":5,"updatedAt":1700000100}}"""),
            ("admin/whitelist/list", """{"ok":true,"items":[{"accountId":12,"status":"suspended","launcherAccess":true,"gameAccess":false,"rowVersion":1}]}"""),
            ("admin/whitelist/lookup", """{"ok":true,"results":[{"accountId":12,"login":"ala","email":"ala@example.com","type":1,"characters":[{"id":100,"name":"Ala Mag"}]}]}"""),
            ("admin/whitelist/grant", grant),
            ("admin/whitelist/suspend", grant.Replace("\"active\"", "\"suspended\"")),
            ("admin/whitelist/revoke", grant.Replace("\"active\"", "\"revoked\"")),
            ("admin/whitelist/restore", grant));
        using var auth = await SignedInAsync(portal);

        // The settings are read from the top-level fields of the reply.
        var settings = await auth.GetWhitelistSettingsAsync();
        // The row version read from the settings, 4, goes back as expectedRowVersion, and the
        // reply's result object supplies the new settings. Here enabled flips from true to false.
        var mode = await auth.SetWhitelistModeAsync(!settings.Settings!.Enabled, "", "req-1", settings.Settings.RowVersion);
        var list = await auth.ListWhitelistAsync(null, 50, 0);
        var lookup = await auth.LookupWhitelistAccountsAsync("ala");
        var granted = await auth.GrantWhitelistAsync(12, true, true, null, null, "PvP_Farm_Punish", "req-2");
        // Each step passes the row version the step before would have left: 2 after the grant,
        // then 3, then 4.
        var suspended = await auth.SuspendWhitelistAsync(12, "Zawieszono z panelu launchera", "req-3", 2);
        var revoked = await auth.RevokeWhitelistAsync(12, "Cofnieto z panelu launchera", "req-4", 3);
        var restored = await auth.RestoreWhitelistAsync(12, "Przywrocono z panelu launchera", "req-5", 4);

        Assert.Equal(new WhitelistSettingsInfo(true, 5, 4, 1700000000), settings.Settings);
        Assert.Equal(new WhitelistSettingsInfo(false, 6, 5, 1700000100), mode.Settings);
        Assert.Equal("""{"enabled":false,"reason":"","requestId":"req-1","expectedRowVersion":4}""", portal.BodyOf("admin/whitelist/settings/set"));
        // A null status filter is written as null, not left out.
        Assert.Equal("""{"status":null,"limit":50,"offset":0}""", portal.BodyOf("admin/whitelist/list"));
        // The list item is read as given: suspended, no game access, row version 1.
        Assert.Equal(("suspended", false, 1), (list.Items![0].Status, list.Items[0].GameAccess, list.Items[0].RowVersion));
        var match = Assert.Single(lookup.Results!);
        Assert.Equal((12, "ala", "ala@example.com"), (match.AccountId, match.Login, match.Email));
        // Each character maps to an (id, name) pair.
        Assert.Equal(new[] { (100, "Ala Mag") }, match.Characters);
        // Grant sends every field, nulls included. Its reply is nested as result.grant, and the
        // absent validFrom and expiresAt map to null.
        Assert.Equal("""{"accountId":12,"launcherAccess":true,"gameAccess":true,"validFrom":null,"expiresAt":null,"reason":"PvP_Farm_Punish","requestId":"req-2","expectedRowVersion":null}""", portal.BodyOf("admin/whitelist/grant"));
        Assert.Equal(new WhitelistGrantInfo(12, "active", true, true, null, null, "PvP_Farm_Punish", 2, 1700000000), granted.Grant);
        Assert.Equal("""{"accountId":12,"reason":"Cofnieto z panelu launchera","requestId":"req-4","expectedRowVersion":3}""", portal.BodyOf("admin/whitelist/revoke"));
        // The three replies differ only in their status text, so this checks that each call reads
        // its own reply.
        Assert.Equal(new[] { "suspended", "revoked", "active" }, new[] { suspended, revoked, restored }.Select(r => r.Grant!.Status));
    }

    [Fact]
    public async Task Beta_queue_requests_are_listed_approved_and_rejected()
    {
        // The request has no status field, so once parsed it is expected to read pending, with
        // null for the fields it lacks.
        const string request = """{"id":31,"accountId":12,"characterId":100,"characterName":"Ala Mag","message":"Prosze o dostep","createdAt":1700000000,"rowVersion":1}""";
        var portal = With(
            ("admin/whitelist/requests/list", "{\"ok\":true,\"items\":[" + request + "]}"),
            ("admin/whitelist/requests/approve", """{"ok":true,"grant":{"grant":{"accountId":12,"status":"active","launcherAccess":true,"gameAccess":true,"rowVersion":1}},"request":""" + request.Replace("\"rowVersion\":1", "\"status\":\"approved\",\"rowVersion\":2") + "}"),
            ("admin/whitelist/requests/reject", "{\"ok\":true,\"request\":" + request.Replace("\"rowVersion\":1", "\"status\":\"rejected\",\"publicReason\":\"Odrzucono z panelu launchera\",\"rowVersion\":2") + "}"));
        using var auth = await SignedInAsync(portal);

        var queue = await auth.ListBetaRequestQueueAsync(25, 0);
        var req = queue.Items![0];
        // Both decisions send the row version read from the queue, 1, as expectedRowVersion.
        var approved = await auth.ApproveBetaRequestAsync(req.Id, "Zaakceptowano z panelu launchera", "req-6", true, true, null, req.RowVersion);
        // internalNote is passed as null and must be written as null in the body.
        var rejected = await auth.RejectBetaRequestAsync(req.Id, "Odrzucono z panelu launchera", null!, "req-7", req.RowVersion);

        Assert.Equal(new BetaRequestInfo(31, 12, 100, "Ala Mag", "Prosze o dostep", "pending", 1700000000, null, null!, 1), req);
        Assert.Equal("""{"limit":25,"offset":0}""", portal.BodyOf("admin/whitelist/requests/list"));
        Assert.Equal("""{"betaRequestId":31,"reason":"Zaakceptowano z panelu launchera","requestId":"req-6","launcherAccess":true,"gameAccess":true,"expiresAt":null,"expectedRowVersion":1}""", portal.BodyOf("admin/whitelist/requests/approve"));
        // Approve's reply nests the grant one level deeper, under grant.grant, next to the updated
        // request, and both are read out here.
        Assert.Equal((12, "active", "approved"), (approved.Grant!.AccountId, approved.Grant.Status, approved.Request!.Status));
        Assert.Equal("""{"betaRequestId":31,"publicReason":"Odrzucono z panelu launchera","internalNote":null,"requestId":"req-7","expectedRowVersion":1}""", portal.BodyOf("admin/whitelist/requests/reject"));
        Assert.Equal(("rejected", "Odrzucono z panelu launchera"), (rejected.Request!.Status, rejected.Request.PublicReason));
    }

    [Fact]
    public async Task A_whitelist_change_the_server_refuses_carries_its_code_and_message()
    {
        // The server refuses with 409 Conflict and ok set to false.
        var portal = new Portal(new() { ["admin/whitelist/suspend"] = (HttpStatusCode.Conflict, """{"ok":false,"code":"row_version_conflict","errorMessage":"Wpis zmieniony w innym oknie."}""") });
        using var auth = await SignedInAsync(portal);

        // The refusal comes back as a result rather than as a thrown exception.
        var result = await auth.SuspendWhitelistAsync(12, "Zawieszono z panelu launchera", "req-8", 1);

        // The message is taken from errorMessage and the code from code, with no grant attached.
        Assert.Equal(new WhitelistGrantResult(false, "Wpis zmieniony w innym oknie.", null, "row_version_conflict"), result);
    }
}
