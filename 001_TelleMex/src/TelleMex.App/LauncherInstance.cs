using System.IO.Pipes;

namespace TelleMex.App;

/// <summary>
/// One launcher at a time: the first start holds a machine-wide named mutex and listens on a pipe of the
/// same name; a second start knocks on that pipe (the first then comes forward) and gets null.
/// </summary>
public sealed class LauncherInstance : IDisposable
{
    private readonly Mutex mutex;
    private readonly string pipeName;
    private readonly CancellationTokenSource stop = new();
    private int requested;

    private LauncherInstance(Mutex mutex, string pipeName)
    {
        this.mutex = mutex;
        this.pipeName = pipeName;
        _ = ListenAsync();
    }

    /// <summary>Throws UnauthorizedAccessException when another Windows session holds the mutex.</summary>
    public static LauncherInstance? Acquire(string mutexName)
    {
        var mutex = new Mutex(true, mutexName, out bool created);
        string pipeName = mutexName.Replace('\\', '.');
        if (created) return new LauncherInstance(mutex, pipeName);
        mutex.Dispose();
        using var knock = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
        try { knock.Connect(2000); } catch (TimeoutException) { }
        return null;
    }

    /// <summary>True once for every second start since the last call.</summary>
    public bool ActivationRequested() => Interlocked.Exchange(ref requested, 0) == 1;

    private async Task ListenAsync()
    {
        try
        {
            while (true)
            {
                await using var server = new NamedPipeServerStream(pipeName, PipeDirection.In, 1,
                    PipeTransmissionMode.Byte, PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                await server.WaitForConnectionAsync(stop.Token);
                Interlocked.Exchange(ref requested, 1);
            }
        }
        catch (OperationCanceledException) { }
    }

    public void Dispose()
    {
        stop.Cancel();
        mutex.ReleaseMutex();
        mutex.Dispose();
    }
}
