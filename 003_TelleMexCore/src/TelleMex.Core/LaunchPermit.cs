/*
 * Holds launch permit fields and a result that wraps them with Ok, Message and EndpointMissing.
 */
namespace TelleMex.Core;

/// <summary>A permit to start the client.</summary>
public sealed record LaunchPermit(
    string Permit,
    string StartId,
    string RequestId,
    int ReservationId,
    int ExpiresIn);

/// <summary>
/// Permit defaults to null, EndpointMissing to false.
/// </summary>
public readonly record struct LaunchPermitResult(
    bool Ok,
    string Message,
    LaunchPermit? Permit = null,
    bool EndpointMissing = false);
