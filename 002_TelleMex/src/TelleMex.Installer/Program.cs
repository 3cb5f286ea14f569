using System.Diagnostics;
using TelleMex.Core;

namespace TelleMex.Installer;

/// <summary>
/// Start of the installer: <c>TelleMex.Installer &lt;client folder&gt; [--auto-update false]</c> extracts the client
/// bundled in its own file to that folder and starts the launcher next to it with <c>--client-dir</c>.
/// A refusal prints its message and exits with 1.
/// </summary>
public static class Program
{
    /// <summary>
    /// Any failure prints only its message and sets exit code 1. The launcher handle is disposed at
    /// once, which does not stop the launcher.
    /// </summary>
    public static async Task Main(string[] args)
    {
        using var pem = new StreamReader(typeof(Program).Assembly.GetManifestResourceStream("ClientPublic.pem")!);
        try
        {
            using Process? launcher = await RunAsync(Environment.ProcessPath!, pem.ReadToEnd(), Path.Combine(AppContext.BaseDirectory, "TelleMex.exe"), args);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            Environment.ExitCode = 1;
        }
    }

    public static async Task<Process?> RunAsync(string installer, string publicKey, string launcher, string[] args)
    {
        if (args.Length == 0) throw new ArgumentException("Podaj folder klienta: TelleMex.Installer <folder> [--auto-update false]");
        ClientBundle bundle = ClientBundle.TryOpen(installer, publicKey) ?? throw new InvalidDataException("Instalator nie zawiera klienta");
        string root = InstallPreferences.ValidateDirectory(args[0]);
        await bundle.ExtractAsync(root, null, CancellationToken.None);
        // Arguments after the folder are forwarded after --client-dir and the validated root, for
        // example "--auto-update false".
        return Process.Start(new ProcessStartInfo(launcher, ["--client-dir", root, .. args[1..]]));
    }
}
