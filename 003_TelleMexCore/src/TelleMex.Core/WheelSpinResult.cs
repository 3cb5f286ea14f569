namespace TelleMex.Core;

/// <summary>Результат крутки — соответствует серверному wheel:result.</summary>
public sealed record WheelSpinResult(
    string PrizeKey,
    string PrizeLabel,
    int    Points,
    int    SpinsLeft,   // спинов осталось
    int    SpinsTotal); // всего доступно спинов
