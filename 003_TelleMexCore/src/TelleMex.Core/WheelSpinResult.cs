namespace TelleMex.Core;

/// <summary>A wheel spin's result, the <c>wheel</c> object of the <c>wheel/spin</c> reply.</summary>
public sealed record WheelSpinResult(
    string PrizeKey,
    string PrizeLabel,
    int    Points,
    int    SpinsLeft,   // spins left
    int    SpinsTotal); // spins available in all
