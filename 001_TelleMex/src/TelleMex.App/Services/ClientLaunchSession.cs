using System.Diagnostics;
using System.IO.Pipes;
using System.Text;

namespace TelleMex.App.Services;

/// <summary>
/// Hands the launch permit to the game client over a named pipe (its name goes to the client in
/// DALSAVIK_LAUNCH_PIPE), so the permit never sits in the client's environment. A client that does
/// not read that variable gets DALSAVIK_LAUNCH_PERMIT instead.
/// </summary>
public sealed class ClientLaunchSession : IDisposable
{
    private const string Marker = "DALSAVIK_LAUNCH_PIPE";
    private readonly NamedPipeServerStream pipe;

    public string PipeName { get; } = "dalsavik-launch-" + Guid.NewGuid().ToString("N");

    public ClientLaunchSession() =>
        pipe = new NamedPipeServerStream(PipeName, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
            PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);

    /// <summary>A client supports the hand-over when its executable reads DALSAVIK_LAUNCH_PIPE.</summary>
    public static bool ClientSupportsHandshake(string exePath)
    {
        byte[] image = File.ReadAllBytes(exePath);
        return image.AsSpan().IndexOf(Encoding.ASCII.GetBytes(Marker)) >= 0 ||
               image.AsSpan().IndexOf(Encoding.Unicode.GetBytes(Marker)) >= 0;
    }

    /// <summary>Waits for the started client to connect, checks the session once more and sends it the permit (one line).</summary>
    public async Task AuthenticateAsync(Process game, Func<CancellationToken, Task<bool>> validate, CancellationToken ct, string? launchPermit)
    {
        using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            wait.CancelAfter(TimeSpan.FromSeconds(60));
            await Task.WhenAny(pipe.WaitForConnectionAsync(wait.Token), game.WaitForExitAsync(wait.Token));
            wait.Cancel();
        }
        ct.ThrowIfCancellationRequested();
        if (!pipe.IsConnected)
            throw new InvalidOperationException("Klient nie polaczyl sie z launcherem");
        if (!await validate(ct))
            throw new InvalidOperationException("Sesja wygasla Zaloguj sie ponownie");
        await pipe.WriteAsync(Encoding.UTF8.GetBytes((launchPermit ?? "") + "\n"), ct);
        await pipe.FlushAsync(ct);
    }

    public void Dispose() => pipe.Dispose();
}
