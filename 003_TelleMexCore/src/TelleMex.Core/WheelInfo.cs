using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelleMex.Core;

/// <summary>One wedge of the gift wheel (key, display label, points).</summary>
public sealed record WheelSegment(
    [property: JsonPropertyName("key")] string Key,
    [property: JsonPropertyName("label")] string Label,
    [property: JsonPropertyName("points")] int Points);

/// <summary>
/// The gift wheel state for an account: total spins, how many already used,
/// spins still left, and the wheel's segments.
/// More than one spin in total marks a premium account.
/// </summary>
public sealed record WheelStatusInfo(
    [property: JsonPropertyName("spinsTotal")] int SpinsTotal,
    [property: JsonPropertyName("spinsUsed")] int SpinsUsed,
    [property: JsonPropertyName("spinsLeft")] int SpinsLeft,
    [property: JsonPropertyName("segments")] IReadOnlyList<WheelSegment> Segments)
{
    public bool IsPremium => SpinsTotal > 1;
}
