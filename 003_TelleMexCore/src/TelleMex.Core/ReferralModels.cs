namespace TelleMex.Core;

/// <summary>Ответ referral:data — реф-код, ссылка, сколько пригласил, кто пригласил.</summary>
public sealed record ReferralInfo(
    string Code,
    string Link,
    int    Invited,
    string ReferredBy);
