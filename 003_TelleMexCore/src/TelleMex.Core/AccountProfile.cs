using System.Collections.Generic;

namespace TelleMex.Core;

/// <summary>A profile achievement, with the date it was unlocked.</summary>
public sealed record Achievement(
    string  Id,
    string  Name,
    string  Description,
    string  IconUrl,
    string? UnlockedAt);

/// <summary>An account profile: the reply of <c>/api/launcher/profile</c> or <c>profile/view</c>.</summary>
public sealed record AccountProfile(
    string  Name,
    string  AvatarUrl,
    string  Bio,
    int     Level,
    int     Xp,
    int     XpNext,
    string  CreatedAt,
    bool    IsPremium,
    bool    IsOnline,
    IReadOnlyList<Achievement>     Achievements,
    IReadOnlyList<CharacterInfo>   Characters,
    string  Privacy,
    bool    IsOwn      = false,
    int     PremiumDays = 0);
