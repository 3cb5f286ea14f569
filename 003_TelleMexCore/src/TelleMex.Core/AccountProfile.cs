using System.Collections.Generic;

namespace TelleMex.Core;

/// <summary>Достижение профиля — с датой разблокировки.</summary>
public sealed record Achievement(
    string  Id,
    string  Name,
    string  Description,
    string  IconUrl,
    string? UnlockedAt);

/// <summary>Профиль аккаунта — ответ server profile:data или profile:own:data.</summary>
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
