/*
 * Declares immutable data shapes with value equality for friend invites, mail, multi-launch and
 * edition checks, and beta requests; none holds logic, so callers only construct and read them.
 */
namespace TelleMex.Core
{
    public sealed record FriendInviteEntry(int Id, string Name, string Direction, string CreatedAt);

    public sealed record LauncherMail(
        int Id,
        string Sender,
        string Recipient,
        string Subject,
        string Body,
        string CreatedAt,
        bool IsRead,
        bool IsOutgoing);

    /// <summary>
    /// As a record struct, default(MultiLaunchResult) skips the parameter defaults, so MaxInstances
    /// is 0 there, not 2.
    /// </summary>
    public readonly record struct MultiLaunchResult(
        bool Ok,
        bool AllowMulti,
        string Message,
        int MaxInstances = 2,
        string? ExpiresAt = null);

    public readonly record struct RequiredEditionResult(
        bool Ok,
        string Message,
        string RequiredEdition = "beta",
        bool CanManage = false,
        long UpdatedAt = 0);

    public sealed record BetaRequestInfo(
        int Id,
        int AccountId,
        int CharacterId,
        string CharacterName,
        string Message,
        string Status,
        long CreatedAt,
        long? ReviewedAt,
        string PublicReason,
        int RowVersion);
}
