namespace TelleMex.Core;

/// <summary>Result for the admin whitelist mutation operations, carrying the affected
/// grant and an optional error code. As a record struct it supports positional
/// Deconstruct().</summary>
public readonly record struct WhitelistGrantResult(
    bool Ok,
    string Message,
    WhitelistGrantInfo? Grant = null,
    string? Code = null);

/// <summary>Result for the admin whitelist list reads.</summary>
public readonly record struct WhitelistListResult(
    bool Ok,
    string Message,
    IReadOnlyList<WhitelistGrantInfo>? Items = null);

/// <summary>Lookup row (one account's match, with its characters).</summary>
public sealed record WhitelistAccountMatch(
    int AccountId,
    string Login,
    string Email,
    int Type,
    IReadOnlyList<(int CharacterId, string Name)> Characters);

/// <summary>Result for the admin account search.</summary>
public readonly record struct WhitelistLookupResult(
    bool Ok,
    string Message,
    IReadOnlyList<WhitelistAccountMatch>? Results = null);

/// <summary>Snapshot of the whitelist settings: the master switch, policy epoch,
/// row version and last update time.</summary>
public sealed record WhitelistSettingsInfo(
    bool Enabled,
    long PolicyEpoch,
    int RowVersion,
    long UpdatedAt);

/// <summary>Result for the settings read / flip operations.</summary>
public readonly record struct WhitelistSettingsResult(
    bool Ok,
    string Message,
    WhitelistSettingsInfo? Settings = null,
    string? Code = null);
