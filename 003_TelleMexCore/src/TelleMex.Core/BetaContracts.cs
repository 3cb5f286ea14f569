/*
 * Immutable result and status shapes for beta access requests and whitelist grants, where each
 * result pairs an Ok flag and Message with optional payloads that stay null unless supplied.
 */
using System.Collections.Generic;

namespace TelleMex.Core;

/// <summary>
/// Request and NextRequestAt are nullable, so callers must handle a status with no prior request or
/// no scheduled next time.
/// </summary>
public sealed record BetaAccessStatusInfo(
    BetaRequestInfo? Request,
    bool CanRequest,
    bool ReapplyBlocked,
    long? NextRequestAt);

public readonly record struct BetaStatusResult(
    bool Ok,
    string Message,
    BetaAccessStatusInfo? Status = null);

public readonly record struct BetaRequestSubmitResult(
    bool Ok,
    string Message,
    BetaRequestInfo? Request = null,
    string? Code = null);

public readonly record struct BetaQueueResult(
    bool Ok,
    string Message,
    IReadOnlyList<BetaRequestInfo>? Items = null);

public readonly record struct BetaDecisionResult(
    bool Ok,
    string Message,
    WhitelistGrantInfo? Grant = null,
    BetaRequestInfo? Request = null,
    string? Code = null);

/// <summary>
/// Sealed record with value equality, so two grants with identical fields compare equal.
/// </summary>
public sealed record WhitelistGrantInfo(
    int AccountId,
    string Status,
    bool LauncherAccess,
    bool GameAccess,
    long? ValidFrom,
    long? ExpiresAt,
    string? Reason,
    int RowVersion,
    long UpdatedAt);
