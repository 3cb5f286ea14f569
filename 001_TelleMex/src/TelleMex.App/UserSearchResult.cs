using System.Collections.Generic;
using System.Linq;
using TelleMex.Core;

namespace TelleMex.App;

/// <summary>Wynik wyszukiwania kont w sekcji whitelisty: konta z admin/whitelist/lookup z ich wpisem z admin/whitelist/list.</summary>
public sealed record UserSearchResult(bool Ok, string Message, List<UserSearchItem>? Items)
{
    public static UserSearchResult From(WhitelistLookupResult lookup, WhitelistListResult grants)
        => new(lookup.Ok, lookup.Message, lookup.Results?.Select(m =>
        {
            // The grant is matched by AccountId, and the first match wins. An account with no
            // grant shows "revoked" with a null AccessStatus.
            var grant = grants.Items?.FirstOrDefault(g => g.AccountId == m.AccountId);
            // Allowed is always true here. GameAccess needs an active grant that also has
            // GameAccess. IdentityEligible means at least one character. Characters always get
            // Level 0 and a null Status.
            return new UserSearchItem(m.AccountId, m.Login, true, grant is { Status: "active", GameAccess: true }, m.Characters.Count > 0,
                grant?.Status ?? "revoked", grant?.Status,
                m.Characters.Select(c => new UserSearchCharacterInfo(c.CharacterId, c.Name, 0, null)).ToList());
        }).ToList());
}

/// <summary>Konto z wyszukiwania; bez wpisu na whiteliscie ma lifecycle "revoked" i pusty AccessStatus.</summary>
public sealed record UserSearchItem(
    int AccountId,
    string Login,
    bool Allowed,
    bool GameAccess,
    bool IdentityEligible,
    string AccountLifecycleStatus,
    string? AccessStatus,
    List<UserSearchCharacterInfo>? Characters);

public sealed record UserSearchCharacterInfo(int CharacterId, string CharacterName, int Level, string? Status);
