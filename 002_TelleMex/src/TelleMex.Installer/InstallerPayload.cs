/*
 * Exposes one fixed 64-character uppercase hex string as a constant.
 */
namespace TelleMex.Installer;

public static class InstallerPayload
{
    /// <summary>
    /// As a const, other assemblies copy this value in when they compile.
    /// </summary>
    public const string Sha256 =
        "F1F1D4B6F5F96EC7340668FF24B092A75DB08C8A8518B11BDF24194E10A829AA";
}
