using System.Security.Cryptography;
using System.Text;

namespace TelleMex.Core;

/// <summary>
/// The session token under <c>%LOCALAPPDATA%\Dalsavik\session.bin</c>, wrapped with
/// DPAPI for the current user. Saving writes a temporary file first and then moves it
/// over the old one.
///
/// DPAPI's entropy is a constant, deliberately not a secret: the real protection is
/// the per-user key. The entropy only keeps this payload apart from other data
/// protected with the same key.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
public sealed class DpapiTokenStore : ITokenStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("dalsavik-launcher-session-v1");
    private readonly string file;

    public DpapiTokenStore(string? path = null) =>
        file = path ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Dalsavik", "session.bin");

    public string? Load()
    {
        try
        {
            return File.Exists(file)
                ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), Entropy, DataProtectionScope.CurrentUser))
                : null;
        }
        catch (Exception e) when (e is CryptographicException or IOException or UnauthorizedAccessException)
        { return null; }           // corrupt or unreadable = treat as no token
    }

    public void Save(string token)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".new";
        File.WriteAllBytes(tmp, ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser));
        File.Move(tmp, file, overwrite: true);
    }

    public void Clear()
    {
        try { if (File.Exists(file)) File.Delete(file); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
