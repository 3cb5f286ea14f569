namespace TelleMex.Core;

/// <summary>The session's <c>referral</c> object: referral code, link, how many were invited, who invited.</summary>
public sealed record ReferralInfo(
    string Code,
    string Link,
    int    Invited,
    string ReferredBy);
