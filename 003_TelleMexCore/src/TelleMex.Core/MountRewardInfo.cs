using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelleMex.Core;

/// <summary>
/// Mount reward state for an account: whether it is eligible and already claimed,
/// plus the mount and character it concerns.
/// </summary>
public sealed record MountRewardInfo(
    [property: JsonPropertyName("eligible")] bool Eligible,
    [property: JsonPropertyName("claimed")] bool Claimed,
    [property: JsonPropertyName("mountId")] int? MountId,
    [property: JsonPropertyName("mountName")] string? MountName,
    [property: JsonPropertyName("characterId")] int? CharacterId,
    [property: JsonPropertyName("pictureUrl")] string? PictureUrl);
