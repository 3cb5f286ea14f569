// Stand-in of the Dalsavik portal, which can't be had: its whole state, kept in memory and seeded from seed.json.
// Other stand-in files (e.g. Casino.cs, Encyclopedia.cs) reach it through PortalState (a singleton, also in DI):
// lock (state) { var me = state.AccountFor(http); ... } — AccountFor gives the signed-in account or null.
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsavikPortal;

public sealed class Account
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    public string Password { get; set; } = "";
    public int Type { get; set; } = 1;
    public int PremiumDays { get; set; }
    public int Coins { get; set; }
    public int WheelSpins { get; set; } = 1;
    public int SpinsUsed { get; set; }
    public string SpinDay { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string Bio { get; set; } = "";
    public string Privacy { get; set; } = "public";
    public string? AvatarUrl { get; set; }
    public string? ReferralCode { get; set; }
    public string? ReferredBy { get; set; }
    public int? MountClaimedBy { get; set; }
    public string RequiredEdition { get; set; } = "beta";
    public long EditionUpdatedAt { get; set; }
    public bool BetaReapplyAllowed { get; set; }
    public List<Achievement> Achievements { get; set; } = [];
    public bool IsAdmin => Type >= 5;
}

public sealed record Achievement(string Id, string Name, string Description, string? UnlockedAt);

public sealed class Skills
{
    public int Fist { get; set; } = 10;
    public int Club { get; set; } = 10;
    public int Sword { get; set; } = 10;
    public int Axe { get; set; } = 10;
    public int Dist { get; set; } = 10;
    public int Shielding { get; set; } = 10;
    public int Fishing { get; set; } = 10;
}

public sealed class Character
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public string Name { get; set; } = "";
    public int Level { get; set; } = 1;
    public string Vocation { get; set; } = "none";
    public string Sex { get; set; } = "male";
    public int LookType { get; set; }
    public int Head { get; set; }
    public int Body { get; set; }
    public int Legs { get; set; }
    public int Feet { get; set; }
    public int Addons { get; set; }
    public int Mount { get; set; }
    public int MagLevel { get; set; }
    public Skills Skills { get; set; } = new();
    public bool Online { get; set; }
    public string? RequiredEdition { get; set; }
    public long EditionUpdatedAt { get; set; }
}

public sealed class Friendship { public int A { get; set; } public int B { get; set; } public string AddedAt { get; set; } = ""; }
public sealed class FriendInvite { public int Id { get; set; } public int From { get; set; } public int To { get; set; } public string CreatedAt { get; set; } = ""; }

public sealed class Mail
{
    public int Id { get; set; }
    public int From { get; set; }
    public int To { get; set; }
    public string Subject { get; set; } = "";
    public string Body { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public bool IsRead { get; set; }
}

public sealed class GuildMember { public int CharacterId { get; set; } public string Role { get; set; } = "member"; public string JoinedAt { get; set; } = ""; }
public sealed class GuildInvite { public int Id { get; set; } public int CharacterId { get; set; } public string InvitedBy { get; set; } = ""; public string CreatedAt { get; set; } = ""; }

public sealed class Guild
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Motd { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public List<GuildMember> Members { get; set; } = [];
    public List<GuildInvite> Invites { get; set; } = [];
}

public sealed record WheelSegment(string Key, string Label, int Points, int Weight);
public sealed record MountRewardDefinition(int MountId, string MountName, int MinLevel, int LookType);
public sealed record WorldInfo(string Name, bool Online);
public sealed record Boosted(string Name, double? LootBonus, double? XpBonus, string? Boosts);

public sealed class WhitelistSettings
{
    public bool Enabled { get; set; }
    public long PolicyEpoch { get; set; }
    public int RowVersion { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class Grant
{
    public int AccountId { get; set; }
    public string Status { get; set; } = "active";
    public bool LauncherAccess { get; set; }
    public bool GameAccess { get; set; }
    public long? ValidFrom { get; set; }
    public long? ExpiresAt { get; set; }
    public string Reason { get; set; } = "";
    public int RowVersion { get; set; }
    public long UpdatedAt { get; set; }
}

public sealed class BetaRequest
{
    public int Id { get; set; }
    public int AccountId { get; set; }
    public int CharacterId { get; set; }
    public string CharacterName { get; set; } = "";
    public string Message { get; set; } = "";
    public string Status { get; set; } = "pending";
    public long CreatedAt { get; set; }
    public long? ReviewedAt { get; set; }
    public string? PublicReason { get; set; }
    public int RowVersion { get; set; }
}

public sealed record DeviceGrant(string Hwid, DateTimeOffset ExpiresAt);
public sealed record MultiToken(int AccountId, DateTimeOffset ExpiresAt, int MaxInstances);
public sealed record Reservation(int Id, int AccountId, int? CharacterId, string Permit, string StartId, DateTimeOffset ExpiresAt);
public sealed record ContactMessage(int? AccountId, string Name, string Email, string Message, string Source);

public sealed class PortalState
{
    // Seeded from seed.json.
    public WorldInfo World { get; set; } = new("Dalsavik", true);
    public List<Account> Accounts { get; set; } = [];
    public List<Character> Characters { get; set; } = [];
    public List<Friendship> Friends { get; set; } = [];
    public List<FriendInvite> FriendInvites { get; set; } = [];
    public List<Mail> Mail { get; set; } = [];
    public List<Guild> Guilds { get; set; } = [];
    public List<WheelSegment> Wheel { get; set; } = [];
    public MountRewardDefinition MountReward { get; set; } = new(0, "", 1, 0);
    public List<Boosted> BoostedCreatures { get; set; } = [];
    public List<Boosted> BoostedBosses { get; set; } = [];
    public WhitelistSettings Whitelist { get; set; } = new();
    public List<Grant> Grants { get; set; } = [];
    public List<BetaRequest> BetaRequests { get; set; } = [];

    // Made while running.
    public readonly Dictionary<string, int> Sessions = [];
    public readonly Dictionary<string, DateTimeOffset> Challenges = [];
    public readonly Dictionary<string, DeviceGrant> Devices = [];
    public readonly Dictionary<string, MultiToken> MultiTokens = [];
    public readonly Dictionary<string, Reservation> Reservations = [];
    public readonly List<ContactMessage> Contacts = [];
    private int lastId = 1000;

    public static PortalState Load(string path)
        => JsonSerializer.Deserialize<PortalState>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web) { ReadCommentHandling = JsonCommentHandling.Skip })
           ?? throw new InvalidDataException("Pusty plik " + path);

    /// <summary>The account of the request's "Authorization: Bearer" token, or null.</summary>
    public Account? AccountFor(HttpContext http)
    {
        var header = http.Request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.Ordinal)
               && Sessions.TryGetValue(header[7..].Trim(), out var id) ? Accounts.FirstOrDefault(a => a.Id == id) : null;
    }

    public string OpenSession(Account account)
    {
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
        Sessions[token] = account.Id;
        return token;
    }

    public int NextId() => ++lastId;
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    public static string Stamp => DateTime.Now.ToString("yyyy-MM-dd HH:mm");
    public static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));

    public IEnumerable<Character> CharactersOf(Account account) => Characters.Where(c => c.AccountId == account.Id);
    public Account? AccountById(int id) => Accounts.FirstOrDefault(a => a.Id == id);
    public Character? CharacterByName(string? name) => Characters.FirstOrDefault(c => string.Equals(c.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase));

    /// <summary>A player named by account name or by one of its characters' names.</summary>
    public Account? FindPlayer(string? name)
        => Accounts.FirstOrDefault(a => string.Equals(a.Name, name?.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? (CharacterByName(name) is { } c ? AccountById(c.AccountId) : null);

    public bool IsOnline(Account account) => CharactersOf(account).Any(c => c.Online);

    public Grant? ActiveGrant(Account account)
        => Grants.FirstOrDefault(g => g.AccountId == account.Id && g.Status == "active"
                                      && (g.ValidFrom ?? 0) <= Now && (g.ExpiresAt ?? long.MaxValue) > Now);

    public bool LauncherAllowed(Account account) => !Whitelist.Enabled || account.IsAdmin || ActiveGrant(account)?.LauncherAccess == true;
}
