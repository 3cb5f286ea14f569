using TelleMex.Core;

namespace TelleMex.App.Diagnostics;

/// <summary>Texts of the download progress under the play bar (Polish first, translated by UiText.T).</summary>
public static class TransferDisplay
{
    public static string Summary(UpdateProgress p) =>
        "Pobrano " + Size(p.Bytes) + " / " + Size(p.Total) + "  ·  " +
        (p.BytesPerSecond > 0 ? Size((long)p.BytesPerSecond) + "/s" : "pomiar predkosci");

    public static string Size(long bytes) =>
        bytes >= 1L << 30 ? $"{bytes / (double)(1L << 30):F2} GiB" :
        bytes >= 1L << 20 ? $"{bytes / (double)(1L << 20):F2} MiB" :
        $"{bytes / 1024.0:F1} KiB";
}
