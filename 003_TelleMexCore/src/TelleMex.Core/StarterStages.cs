/*
 * Turns a stage index plus that stage's own 0..1 progress into overall 0..1 progress, using
 * weighted stages.
 */
namespace TelleMex.Core;

/// <summary>
/// Etapy menu startowego i ich wagi.
/// </summary>
public static class StarterStages
{
    public const int Config = 0;
    public const int Manifests = 1;
    public const int Files = 2;
    public const int Server = 3;
    public const int Assets = 4;

    /// <summary>
    /// The order matches the index constants above, and the weights sum to 1.
    /// </summary>
    public static readonly (string Name, double Weight)[] All =
    [
        ("Sprawdzanie konfiguracji…", 0.08),
        ("Pobieranie manifestu aktualizacji…", 0.17),
        ("Weryfikacja plików klienta…", 0.45),
        ("Łączenie z serwerem Dalsavik…", 0.18),
        ("Wczytywanie zasobów launchera…", 0.12)
    ];

    public static int Count => All.Length;

    public static double Overall(int stage, double local)
    {
        if (stage < 0) return 0;
        if (stage >= All.Length) return 1;
        double before = 0;
        for (var i = 0; i < stage; i++) before += All[i].Weight;
        // A NaN local value counts as 0. For example, stage 2 at 0.5 gives 0.08 + 0.17 + 0.45 ×
        // 0.5 = 0.475.
        var progress = before + All[stage].Weight * Math.Clamp(double.IsNaN(local) ? 0 : local, 0, 1);
        // Snaps sums that are just under 1 to exactly 1, absorbing floating-point rounding in the
        // weight sum.
        return progress >= .999999999 ? 1 : Math.Clamp(progress, 0, 1);
    }
}
