namespace TelleMex.Core;

public sealed record UpdateProgress(string Message, double Percent, long Bytes, long Total, double BytesPerSecond, long FileBytes, long FileTotal);

/// <summary>The result of a check: files to download, previously owned files to delete, and their sizes.</summary>
public sealed record UpdatePlan(VerifiedRelease Release, IReadOnlyList<ReleaseFile> Changed, IReadOnlyList<string> Removed, long RemovedBytes)
{
    /// <summary>
    /// Sums only the files to download; RemovedBytes is kept apart and never adds to it.
    /// </summary>
    public long DownloadBytes => Changed.Sum(f => f.Size);
    /// <summary>
    /// True also when only deletions remain, even with nothing to download.
    /// </summary>
    public bool NeedsUpdate => Changed.Count > 0 || Removed.Count > 0;
}

/// <summary>How many items a cleanup removed and how many bytes it freed.</summary>
public sealed record CleanupReport(int Count, long Bytes)
{
    public static CleanupReport Empty { get; } = new(0, 0);
    public CleanupReport Add(CleanupReport other) => new(Count + other.Count, Bytes + other.Bytes);
}
