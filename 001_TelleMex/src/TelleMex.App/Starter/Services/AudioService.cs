/*
 * Plays one WAV at a time: each Play releases the current output and reader, then opens the named
 * file. Play does nothing while muted, after disposal, or when the file is missing. The gate lock
 * serialises Apply, Play and Dispose, so a volume change reaches the reader that is playing.
 */
using NAudio.Wave;

namespace TelleMex.App.Starter.Services;

/// <summary>
/// Dźwięki startera (NAudio). Pliki <c>{nazwa}.wav</c> z katalogu dźwięków; brak pliku to cisza.
/// Wyciszenie i głośność ustawia okno ze <see cref="StarterSettings"/>.
/// </summary>
public sealed class AudioService : IDisposable
{
    private readonly object gate = new();
    private readonly string directory;
    private WaveOut? output;
    private AudioFileReader? reader;
    private bool muted;
    private double volume = 0.8;
    private bool disposed;

    /// <param name="directory">Katalog dźwięków; null to Assets/Starter/sfx obok exe.</param>
    public AudioService(string? directory)
    {
        this.directory = directory ?? Path.Combine(AppContext.BaseDirectory, "Assets", "Starter", "sfx");
    }

    public void Apply(bool muted, double volume)
    {
        lock (gate)
        {
            this.muted = muted;
            // Volume is clamped to 0–1, so 1.5 becomes 1. Muting silences the current sound
            // through the reader's volume without stopping it.
            this.volume = Math.Clamp(volume, 0, 1);
            if (reader != null) reader.Volume = muted ? 0 : (float)this.volume;
        }
    }

    public void Play(string name)
    {
        var path = Path.Combine(directory, name + ".wav");
        lock (gate)
        {
            if (disposed || muted || !File.Exists(path)) return;
            try
            {
                // Releasing the previous sound first keeps at most one output alive. A failure
                // below also calls Stop, so no half-built player is left behind.
                Stop();
                reader = new AudioFileReader(path) { Volume = (float)volume };
                output = new WaveOut();
                output.Init(reader);
                output.Play();
            }
            catch (Exception ex)
            {
                StarterLoader.Log($"audio {name}: {ex.Message}");
                Stop();
            }
        }
    }

    /// <summary>
    /// Not locked itself. Every caller already holds the gate lock.
    /// </summary>
    private void Stop()
    {
        output?.Dispose();
        reader?.Dispose();
        output = null;
        reader = null;
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            Stop();
        }
    }
}
