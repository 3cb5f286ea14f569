using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TelleMex.Core;

namespace TelleMex.App;

/// <summary>
/// API Kasyno Hub na portalu (/api/crash, /api/dice, …) z tokenem sesji launchera. Bez UI.
/// Odpowiedź wraca jako JSON tak, jak ją wysłał serwer, razem z jego <c>error</c>;
/// null, gdy odpowiedź nie jest JSON-em (np. 404 bez treści).
/// </summary>
public sealed class CasinoApiClient : IDisposable
{
    private readonly AuthService auth;
    private readonly string baseUrl;
    private readonly HttpClient http;

    public CasinoApiClient(AuthService auth, string baseUrl, HttpMessageHandler? handler = null)
    {
        this.auth = auth;
        this.baseUrl = baseUrl.TrimEnd('/');
        http = new HttpClient(handler ?? PinnedTls.CreateHandler(false)) { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("TelleMex/casino");
    }

    public Task<JsonNode?> GetAsync(string path) => SendAsync(HttpMethod.Get, path, null);

    public Task<JsonNode?> PostAsync(string path, object body) => SendAsync(HttpMethod.Post, path, body);

    private async Task<JsonNode?> SendAsync(HttpMethod method, string path, object? body)
    {
        using var req = new HttpRequestMessage(method, baseUrl + path);
        if (body != null) req.Content = JsonContent.Create(body);
        if (auth.Current != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", auth.Current.Token);
        using var resp = await http.SendAsync(req);
        var text = await resp.Content.ReadAsStringAsync();
        try { return JsonNode.Parse(text); }
        catch (JsonException) { return null; }
    }

    public void Dispose() => http.Dispose();
}
