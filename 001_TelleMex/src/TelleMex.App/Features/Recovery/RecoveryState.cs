/*
 * Names four states for the recovery feature: Idle, Sending, Sent and Error.
 */
namespace TelleMex.App.Features.Recovery
{
    public enum RecoveryState { Idle, Sending, Sent, Error }
}
