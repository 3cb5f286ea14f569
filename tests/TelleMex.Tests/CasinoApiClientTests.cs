/*
 * Tests CasinoApiClient against a recording fake HttpMessageHandler after a sign-in through
 * AuthService with a scripted login reply, so that every casino request should carry the session
 * token "tok-42". The tests check that a GET sends that token as a Bearer header and returns the
 * parsed JSON. They check that a POST serializes its body and hands back the JSON of a 400 reply
 * instead of failing. They also check that a reply without a JSON body gives null, so a caller can
 * fall back to another path with ??.
 */
using System.Net;
using System.Text;
using TelleMex.App;
using TelleMex.Core;

namespace TelleMex.Tests;

public class CasinoApiClientTests
{
    private const string Root = "http://127.0.0.1:5000";

    /// <summary>
    /// Records the method, the full URL, the Authorization header and the body text of each request
    /// in Seen before it returns the scripted reply. The body is read here, while the request is
    /// still open, so that tests can assert on the exact JSON that was sent.
    /// </summary>
    private sealed class Handler(Func<HttpRequestMessage, HttpResponseMessage> reply) : HttpMessageHandler
    {
        public readonly List<(string Method, string Url, string? Auth, string? Body)> Seen = [];

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            Seen.Add((request.Method.Method, request.RequestUri!.ToString(), request.Headers.Authorization?.ToString(),
                request.Content == null ? null : await request.Content.ReadAsStringAsync(ct)));
            return reply(request);
        }
    }

    private static HttpResponseMessage Json(HttpStatusCode status, string json) =>
        new(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    /// <summary>
    /// Signs in against a separate login handler, so each test's casino handler sees only casino
    /// calls. Assert.True stops the test early if the scripted login is not accepted.
    /// </summary>
    private static async Task<AuthService> SignedInAsync()
    {
        var login = new Handler(_ => Json(HttpStatusCode.OK, """{"ok":true,"token":"tok-42","account":{"name":"Gracz"}}"""));
        var auth = new AuthService(new Uri(Root), new MemoryTokenStore(), login);
        Assert.True((await auth.LoginAsync("gracz@example.com", "haslo", false)).Ok);
        return auth;
    }

    [Fact]
    public async Task GetSendsTheSessionTokenAndReturnsTheReply()
    {
        using var auth = await SignedInAsync();
        var handler = new Handler(_ => Json(HttpStatusCode.OK, """{"balance":1500,"config":{"minBet":10,"maxBet":2000,"defaultBet":100}}"""));
        // The base address is given with a trailing slash here, while the other tests pass Root
        // without one. The expected URL, Root + "/api/crash", shows that the two slashes do not
        // double up.
        using var api = new CasinoApiClient(auth, Root + "/", handler);

        var j = await api.GetAsync("/api/crash");

        Assert.Equal(1500, j?["balance"]?.GetValue<int>());
        Assert.Equal(2000, j?["config"]?["maxBet"]?.GetValue<int>());
        var (method, url, token, _) = Assert.Single(handler.Seen);
        Assert.Equal(("GET", Root + "/api/crash", "Bearer tok-42"), (method, url, token));
    }

    [Fact]
    public async Task PostHandsTheServersErrorToTheView()
    {
        using var auth = await SignedInAsync();
        var handler = new Handler(_ => Json(HttpStatusCode.BadRequest, """{"error":"Za mało monet."}"""));
        using var api = new CasinoApiClient(auth, Root, handler);

        var j = await api.PostAsync("/api/dice", new { betAmount = 100, mode = "under", chance = 50.0 });

        Assert.Equal("Za mało monet.", j?["error"]?.GetValue<string>());
        // The double 50.0 is written as 50, and the property names go out exactly as they are
        // declared in the anonymous object.
        Assert.Equal("""{"betAmount":100,"mode":"under","chance":50}""", handler.Seen[0].Body);
    }

    [Fact]
    public async Task ReplyWithoutJsonIsNullSoGiveawaysFallBack()
    {
        using var auth = await SignedInAsync();
        // The first path answers 404 with no content, so GetAsync returns null and the ?? sends a
        // second request. The count of 2 in Seen proves that both requests went out.
        var handler = new Handler(r => r.RequestUri!.AbsolutePath == "/api/casino/giveaways"
            ? new HttpResponseMessage(HttpStatusCode.NotFound)
            : Json(HttpStatusCode.OK, """{"balance":7,"giveaways":[]}"""));
        using var api = new CasinoApiClient(auth, Root, handler);

        // Same expression as GiveawaysGameView.LoadAsync.
        var d = await api.GetAsync("/api/casino/giveaways") ?? await api.GetAsync("/api/giveaways");

        Assert.Equal(7, d?["balance"]?.GetValue<int>());
        Assert.Equal(2, handler.Seen.Count);
    }
}
