using System.Net.Http;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TelleMex.Core;

/// <summary>
/// SHA-256 pinning of the server's public key (SubjectPublicKeyInfo). Pinning the public key (and NOT
/// the whole certificate) keeps surviving certificate renewals as long as the key stays the same.
/// </summary>
public static class PinnedTls
{
    // Set by Configure, read lock-free during TLS validation.
    private static byte[]? pin;

    /// <summary>Configures (or clears) the pin; expects base64 of SHA-256 over SPKI.</summary>
    public static void Configure(string? base64Pin)
    {
        if (string.IsNullOrWhiteSpace(base64Pin))
        {
            pin = null;
            return;
        }

        var bytes = Convert.FromBase64String(base64Pin.Trim());
        if (bytes.Length != 32) throw new ArgumentException("tlsPin musi byc SHA-256 w base64");
        pin = bytes;
    }

    /// <summary>Pin computed from an already-fetched certificate.</summary>
    public static string PinOf(X509Certificate2 certificate) =>
        Convert.ToBase64String(SHA256.HashData(certificate.PublicKey.ExportSubjectPublicKeyInfo()));

    private static bool Matches(X509Certificate certificate, byte[] expected)
    {
        // The callback hands over the base X509Certificate - only X509Certificate2 exposes PublicKey
        // and its SubjectPublicKeyInfo.
        using var cert = new X509Certificate2(certificate);
        return CryptographicOperations.FixedTimeEquals(
            SHA256.HashData(cert.PublicKey.ExportSubjectPublicKeyInfo()), expected);
    }

    /// <summary>
    /// HttpClient handler honouring Configure. <paramref name="allowAutoRedirect"/> controls whether
    /// redirects are followed; <paramref name="setUserAgent"/> adds the launcher's User-Agent to requests
    /// that have none; <paramref name="withPublicKey"/> applies the pin.
    /// </summary>
    public static HttpMessageHandler CreateHandler(bool allowAutoRedirect = true, bool setUserAgent = false, bool withPublicKey = true)
    {
        var handler = new SocketsHttpHandler
        {
            AllowAutoRedirect = allowAutoRedirect,
            EnableMultipleHttp2Connections = true
        };
        var pinned = withPublicKey ? Apply(handler) : handler;
        return setUserAgent ? new UserAgentHandler(pinned) : pinned;
    }

    private sealed class UserAgentHandler(HttpMessageHandler inner) : DelegatingHandler(inner)
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (request.Headers.UserAgent.Count == 0) request.Headers.UserAgent.ParseAdd("TelleMex/0.1.0");
            return base.SendAsync(request, ct);
        }
    }

    /// <summary>
    /// Adds the pin callback to an existing handler.
    /// </summary>
    public static SocketsHttpHandler Apply(SocketsHttpHandler handler)
    {
        // No pin configured means no behavior change.
        var expected = pin;
        if (expected is null) return handler;
        handler.SslOptions = new SslClientAuthenticationOptions
        {
            RemoteCertificateValidationCallback = (_, certificate, _, _) =>
                certificate is not null && Matches(certificate, expected)
        };
        return handler;
    }
}
