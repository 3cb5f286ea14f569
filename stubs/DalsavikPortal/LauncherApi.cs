// Stand-in of the Dalsavik portal, which can't be had: every POST /api/launcher/<name> that the launcher's
// AuthService calls, answered from PortalState and the request. Bearer token from "login"; a wrong one gets 401.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalsavikPortal;

public static partial class LauncherApi
{
    public sealed record Call(HttpContext Http, PortalState State, Account Me, JsonElement Body)
    {
        public string Str(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
        public int Int(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
        public int? IntOrNull(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
        public long? LongOrNull(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var l) ? l : null;
        public bool Bool(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.True;
        public string Origin => Http.Request.Scheme + "://" + Http.Request.Host;
        public Character? MyCharacter(int id) => State.Characters.FirstOrDefault(ch => ch.Id == id && ch.AccountId == Me.Id);
    }

    public static IResult Fail(int status, string message, string? code = null)
        => Results.Json(new { ok = false, errorMessage = message, code }, statusCode: status);

    static IResult Ok(object body) => Results.Json(body);
    static readonly IResult Done = Results.Json(new { ok = true });

    static void Api(WebApplication app, PortalState state, string name, Func<Call, IResult> handler, bool anonymous = false, bool admin = false)
        => app.MapPost("/api/launcher/" + name, async (HttpContext http) =>
        {
            JsonElement body;
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body);
                body = doc.RootElement.Clone();
            }
            catch (JsonException) { return Fail(400, "Nieprawidlowe zadanie."); }
            if (body.ValueKind != JsonValueKind.Object) return Fail(400, "Nieprawidlowe zadanie.");
            lock (state)
            {
                var me = state.AccountFor(http);
                if (me is null && (!anonymous || http.Request.Headers.Authorization.Count > 0)) return Fail(401, "Sesja wygasla");
                if (admin && me?.IsAdmin != true) return Fail(403, "Brak uprawnien.", "forbidden");
                return handler(new Call(http, state, me!, body));
            }
        });

    public static bool EmailOk(string email) => Regex.IsMatch(email, @"^[^@\s]+@[^@\s]+\.[^@\s]+$");

    public static bool PasswordOk(string p) => p.Length is >= 10 and <= 29 && p.All(char.IsAsciiLetterOrDigit)
        && p.Any(char.IsAsciiLetterLower) && p.Any(char.IsAsciiLetterUpper) && p.Any(char.IsAsciiDigit);

    /// <summary>Why a new character name can't be used, or null when it is free.</summary>
    public static string? NameError(PortalState s, string name)
    {
        if (name.Length is < 3 or > 29 || !Regex.IsMatch(name, "^[A-Z][a-z]+( [A-Z]?[a-z]+){0,2}$"))
            return "Nazwa: 3-29 liter, do trzech slow, pierwsza litera wielka.";
        return s.CharacterByName(name) != null || s.FindPlayer(name) != null ? "Ta nazwa jest juz zajeta." : null;
    }

    public static Character NewCharacter(PortalState s, Account owner, string name, string sex, string vocation)
    {
        var c = new Character
        {
            Id = s.NextId(), AccountId = owner.Id, Name = name, Sex = sex, Vocation = vocation,
            LookType = sex == "female" ? 136 : 128, Head = 78, Body = 69, Legs = 58, Feet = 76, RequiredEdition = null,
        };
        s.Characters.Add(c);
        return c;
    }

    static object CharacterJson(string origin, Character c) => new
    {
        id = c.Id, name = c.Name, level = c.Level, vocation = c.Vocation, looktype = c.LookType,
        head = c.Head, body = c.Body, legs = c.Legs, feet = c.Feet, addons = c.Addons, mount = c.Mount,
        outfitUrl = $"{origin}/api/appearance?kind=outfit&id={c.LookType}&head={c.Head}&body={c.Body}&legs={c.Legs}&feet={c.Feet}&addons={c.Addons}",
        maglevel = c.MagLevel, skillFist = c.Skills.Fist, skillClub = c.Skills.Club, skillSword = c.Skills.Sword,
        skillAxe = c.Skills.Axe, skillDist = c.Skills.Dist, skillShielding = c.Skills.Shielding, skillFishing = c.Skills.Fishing,
    };

    static object MountJson(PortalState s, Account a)
    {
        var def = s.MountReward;
        var ready = s.CharactersOf(a).Where(c => c.Level >= def.MinLevel).MaxBy(c => c.Level);
        return new
        {
            eligible = a.MountClaimedBy is null && ready != null, claimed = a.MountClaimedBy != null,
            mountId = def.MountId, mountName = def.MountName, characterId = a.MountClaimedBy ?? ready?.Id,
            pictureUrl = $"/api/appearance?kind=outfit&id={def.LookType}",
        };
    }

    static object WheelJson(PortalState s, Account a)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (a.SpinDay != today) { a.SpinDay = today; a.SpinsUsed = 0; }
        return new
        {
            spinsTotal = a.WheelSpins, spinsUsed = a.SpinsUsed, spinsLeft = Math.Max(0, a.WheelSpins - a.SpinsUsed),
            segments = s.Wheel.Select(w => new { key = w.Key, label = w.Label, points = w.Points }),
        };
    }

    static Dictionary<string, object?> Payload(Call c, Account a) => new()
    {
        ["ok"] = true,
        ["account"] = new { name = a.Name, isAdmin = a.IsAdmin, type = a.Type },
        ["characters"] = c.State.CharactersOf(a).Select(ch => CharacterJson(c.Origin, ch)),
        ["mountReward"] = MountJson(c.State, a),
        ["wheel"] = WheelJson(c.State, a),
        ["referral"] = a.ReferralCode is null ? null : new
        {
            code = a.ReferralCode, link = c.Origin + "/?ref=" + a.ReferralCode,
            invited = c.State.Accounts.Count(x => x.ReferredBy == a.Name), referredBy = a.ReferredBy,
        },
    };

    static long Exp(int level) => (50L * (level - 1) * (level - 1) * (level - 1) - 150L * (level - 1) * (level - 1) + 400L * (level - 1)) / 3;

    static object ProfileJson(Call c, Account a)
    {
        var chars = c.State.CharactersOf(a).ToList();
        var top = chars.MaxBy(ch => ch.Level);
        var level = top?.Level ?? 1;
        return new
        {
            ok = true,
            profile = new
            {
                name = a.Name,
                avatarUrl = a.AvatarUrl ?? (top is null ? null : "/api/appearance?kind=player&name=" + Uri.EscapeDataString(top.Name)),
                bio = a.Bio, level, xp = Exp(level), xpNext = Exp(level + 1), createdAt = a.CreatedAt,
                isPremium = a.PremiumDays > 0, isOnline = c.State.IsOnline(a), isOwn = a == c.Me, privacy = a.Privacy,
                premiumDays = a.PremiumDays,
                achievements = a.Achievements.Select(x => new { id = x.Id, name = x.Name, description = x.Description, iconUrl = (string?)null, unlockedAt = x.UnlockedAt }),
                characters = chars.Select(ch => CharacterJson(c.Origin, ch)),
            },
        };
    }

    static bool Friends(PortalState s, Account x, Account y) => s.Friends.Any(f => (f.A == x.Id && f.B == y.Id) || (f.A == y.Id && f.B == x.Id));

    public static void Map(WebApplication app, PortalState s)
    {
        Api(app, s, "login", c =>
        {
            var login = c.Str("email").Trim();
            var a = s.Accounts.FirstOrDefault(x => login.Equals(x.Email, StringComparison.OrdinalIgnoreCase) || login.Equals(x.Name, StringComparison.OrdinalIgnoreCase));
            if (a is null || a.Password != c.Str("password")) return Fail(401, "Nieprawidlowy e-mail lub haslo.");
            var body = Payload(c, a);
            body["token"] = s.OpenSession(a);
            return Ok(body);
        }, anonymous: true);
        Api(app, s, "session", c => Ok(Payload(c, c.Me)));
        Api(app, s, "characters", c => Ok(Payload(c, c.Me)));
        Api(app, s, "logout", c =>
        {
            s.Sessions.Remove(c.Http.Request.Headers.Authorization.ToString()[7..].Trim());
            return Done;
        });
        Api(app, s, "characters/create", c =>
        {
            var name = c.Str("name").Trim();
            var sex = c.Str("sex");
            var vocation = c.Str("vocation");
            if (sex is not ("male" or "female")) return Fail(400, "Wybierz plec.");
            if (vocation is not ("none" or "knight" or "paladin" or "sorcerer" or "druid")) return Fail(400, "Wybierz profesje.");
            if (s.CharactersOf(c.Me).Count() >= 10) return Fail(409, "Osiagnieto limit postaci na koncie.");
            if (NameError(s, name) is { } error) return Fail(400, error);
            NewCharacter(s, c.Me, name, sex, vocation);
            return Ok(Payload(c, c.Me));
        });
        Api(app, s, "mount/claim", c =>
        {
            var ch = c.MyCharacter(c.Int("characterId"));
            if (ch is null) return Fail(404, "Nie znaleziono postaci.");
            if (c.Me.MountClaimedBy != null) return Fail(409, "Nagroda zostala juz odebrana.");
            if (ch.Level < s.MountReward.MinLevel) return Fail(403, $"Postac musi miec co najmniej {s.MountReward.MinLevel} poziom.");
            c.Me.MountClaimedBy = ch.Id;
            ch.Mount = s.MountReward.MountId;
            return Ok(new { ok = true, mountReward = MountJson(s, c.Me) });
        });
        Api(app, s, "wheel/status", c => Ok(new { ok = true, wheel = WheelJson(s, c.Me) }));
        Api(app, s, "wheel/spin", c =>
        {
            WheelJson(s, c.Me);
            if (c.Me.SpinsUsed >= c.Me.WheelSpins) return Fail(409, "Brak obrotow na dzis.");
            var roll = RandomNumberGenerator.GetInt32(Math.Max(1, s.Wheel.Sum(w => w.Weight)));
            var prize = s.Wheel.First(w => (roll -= w.Weight) < 0);
            c.Me.SpinsUsed++;
            c.Me.Coins += prize.Points;
            return Ok(new { ok = true, wheel = new { prizeKey = prize.Key, prizeLabel = prize.Label, points = prize.Points, spinsLeft = c.Me.WheelSpins - c.Me.SpinsUsed, spinsTotal = c.Me.WheelSpins } });
        });

        Api(app, s, "profile", c => Ok(ProfileJson(c, c.Me)));
        Api(app, s, "profile/view", c =>
        {
            var a = s.FindPlayer(c.Str("name"));
            if (a is null) return Fail(404, "Nie znaleziono gracza.");
            if (a != c.Me && (a.Privacy == "private" || (a.Privacy == "friends" && !Friends(s, a, c.Me)))) return Fail(403, "Ten profil jest prywatny.");
            return Ok(ProfileJson(c, a));
        });
        Api(app, s, "profile/update", c =>
        {
            var privacy = c.Str("privacy");
            if (privacy is not ("public" or "friends" or "private")) return Fail(400, "Nieznane ustawienie prywatnosci.");
            if (c.Str("bio").Length > 500) return Fail(400, "Opis moze miec najwyzej 500 znakow.");
            c.Me.Bio = c.Str("bio");
            c.Me.Privacy = privacy;
            return Done;
        });
        Api(app, s, "profile/avatar", c =>
        {
            if (!int.TryParse(c.Str("avatarId"), out var look) || look <= 0) return Fail(400, "Nieznany awatar.");
            c.Me.AvatarUrl = "/api/appearance?kind=outfit&id=" + look;
            return Ok(new { ok = true, avatarUrl = c.Me.AvatarUrl });
        });

        MapGuilds(app, s);

        Api(app, s, "friends", c => Ok(new
        {
            ok = true,
            friends = s.Friends.Where(f => f.A == c.Me.Id || f.B == c.Me.Id)
                .Select(f => s.AccountById(f.A == c.Me.Id ? f.B : f.A)!)
                .Select(a => new { name = a.Name, isOnline = s.IsOnline(a), addedAt = s.Friends.First(f => (f.A == a.Id || f.B == a.Id) && (f.A == c.Me.Id || f.B == c.Me.Id)).AddedAt }),
        }));
        Api(app, s, "friends/invites", c => Ok(new
        {
            ok = true,
            invites = s.FriendInvites.Where(i => i.From == c.Me.Id || i.To == c.Me.Id).Select(i => new
            {
                id = i.Id, name = s.AccountById(i.To == c.Me.Id ? i.From : i.To)!.Name,
                direction = i.To == c.Me.Id ? "incoming" : "outgoing", createdAt = i.CreatedAt,
            }),
        }));
        Api(app, s, "friends/invite", c =>
        {
            var a = s.FindPlayer(c.Str("playerName"));
            if (a is null) return Fail(404, "Nie znaleziono gracza.");
            if (a == c.Me) return Fail(400, "Nie mozesz zaprosic samego siebie.");
            if (Friends(s, a, c.Me)) return Fail(409, "Ten gracz jest juz na liscie znajomych.");
            if (s.FriendInvites.Any(i => (i.From == c.Me.Id && i.To == a.Id) || (i.From == a.Id && i.To == c.Me.Id))) return Fail(409, "Zaproszenie juz czeka.");
            s.FriendInvites.Add(new FriendInvite { Id = s.NextId(), From = c.Me.Id, To = a.Id, CreatedAt = PortalState.Stamp });
            return Done;
        });
        Api(app, s, "friends/invite/respond", c =>
        {
            var invite = s.FriendInvites.FirstOrDefault(i => i.Id == c.Int("inviteId") && i.To == c.Me.Id);
            if (invite is null) return Fail(404, "Nie znaleziono zaproszenia.");
            s.FriendInvites.Remove(invite);
            if (c.Bool("accept")) s.Friends.Add(new Friendship { A = invite.From, B = invite.To, AddedAt = PortalState.Stamp });
            return Done;
        });
        Api(app, s, "friends/remove", c =>
        {
            var a = s.FindPlayer(c.Str("playerName"));
            if (a is null || s.Friends.RemoveAll(f => (f.A == a.Id && f.B == c.Me.Id) || (f.A == c.Me.Id && f.B == a.Id)) == 0)
                return Fail(404, "Tego gracza nie ma na liscie znajomych.");
            return Done;
        });

        Api(app, s, "mailbox", c =>
        {
            var folder = c.Str("folder");
            if (folder is not ("inbox" or "sent")) return Fail(400, "Nieznany folder.");
            return Ok(new
            {
                ok = true,
                messages = s.Mail.Where(m => folder == "inbox" ? m.To == c.Me.Id : m.From == c.Me.Id).OrderByDescending(m => m.Id).Select(m => new
                {
                    id = m.Id, sender = s.AccountById(m.From)!.Name, recipient = s.AccountById(m.To)!.Name, subject = m.Subject,
                    body = m.Body, createdAt = m.CreatedAt, isRead = m.IsRead, isOutgoing = m.From == c.Me.Id,
                }),
            });
        });
        Api(app, s, "mailbox/send", c =>
        {
            var to = s.FindPlayer(c.Str("recipient"));
            if (to is null) return Fail(404, "Nie znaleziono adresata.");
            var subject = c.Str("subject").Trim();
            var body = c.Str("body").Trim();
            if (subject.Length is 0 or > 100 || body.Length is 0 or > 2000) return Fail(400, "Podaj temat (do 100 znakow) i tresc (do 2000 znakow).");
            s.Mail.Add(new Mail { Id = s.NextId(), From = c.Me.Id, To = to.Id, Subject = subject, Body = body, CreatedAt = PortalState.Stamp });
            return Done;
        });
        Api(app, s, "mailbox/read", c =>
        {
            var mail = s.Mail.FirstOrDefault(m => m.Id == c.Int("messageId") && m.To == c.Me.Id);
            if (mail is null) return Fail(404, "Nie znaleziono wiadomosci.");
            mail.IsRead = true;
            return Done;
        });

        Api(app, s, "account/password", c =>
        {
            if (c.Str("oldPassword") != c.Me.Password) return Fail(403, "Nieprawidlowe obecne haslo.");
            if (!PasswordOk(c.Str("newPassword"))) return Fail(400, "Haslo: 10-29 liter i cyfr, w tym mala litera, wielka litera i cyfra.");
            c.Me.Password = c.Str("newPassword");
            return Done;
        });
        Api(app, s, "account/email", c =>
        {
            var email = c.Str("newEmail").Trim();
            if (c.Str("password") != c.Me.Password) return Fail(403, "Nieprawidlowe haslo.");
            if (!EmailOk(email)) return Fail(400, "Nieprawidlowy adres e-mail.");
            if (s.Accounts.Any(a => a != c.Me && a.Email.Equals(email, StringComparison.OrdinalIgnoreCase))) return Fail(409, "Ten adres e-mail jest juz zajety.");
            c.Me.Email = email;
            return Done;
        });
        Api(app, s, "donate/info", c => Ok(new { ok = true, coins = c.Me.Coins, shopUrl = c.Origin + "/sklep" }));
        Api(app, s, "contact", c =>
        {
            var message = c.Str("message").Trim();
            if (!EmailOk(c.Str("email").Trim())) return Fail(400, "Podaj poprawny adres e-mail.");
            if (message.Length is 0 or > 2000) return Fail(400, "Wiadomosc musi miec od 1 do 2000 znakow.");
            s.Contacts.Add(new ContactMessage(c.Me?.Id, c.Str("name").Trim(), c.Str("email").Trim(), message, c.Str("source")));
            return Done;
        }, anonymous: true);

        Api(app, s, "multi-launch/issue", c =>
        {
            var token = PortalState.NewToken();
            s.MultiTokens[token] = new MultiToken(c.Me.Id, DateTimeOffset.Now.AddDays(1), 2);
            return Ok(new { ok = true, token });
        }, admin: true);
        Api(app, s, "multi-launch/validate", c =>
        {
            if (!s.MultiTokens.TryGetValue(c.Str("token").Trim(), out var t)) return Fail(404, "Nieznany token.");
            return Ok(new { ok = true, allowMulti = t.AccountId == c.Me.Id && t.ExpiresAt > DateTimeOffset.Now, maxInstances = t.MaxInstances, expiresAt = t.ExpiresAt.ToString("yyyy-MM-dd HH:mm") });
        });

        Api(app, s, "launch/reserve", c =>
        {
            var requestId = c.Str("requestId");
            var edition = c.Str("launcherEdition");
            var characterId = c.IntOrNull("characterId");
            if (!s.Devices.TryGetValue(c.Str("deviceToken"), out var device) || device.ExpiresAt < DateTimeOffset.UtcNow) return Fail(403, "Urzadzenie niepotwierdzone.");
            if (!Regex.IsMatch(requestId, "^[0-9a-fA-F]{32}$")) return Fail(400, "Nieprawidlowy identyfikator zadania.");
            var ch = characterId is null ? null : c.MyCharacter(characterId.Value);
            if (characterId != null && ch is null) return Fail(403, "Nie znaleziono postaci."); // 404 would read as "portal does not support"
            var required = ch?.RequiredEdition ?? c.Me.RequiredEdition;
            if (edition != required) return Fail(403, "Wymagana wersja launchera: " + required + ".");
            if (edition == "beta" && !s.LauncherAllowed(c.Me)) return Fail(403, "To konto nie jest na whiteliscie bety.");
            if (!s.Reservations.TryGetValue(requestId, out var r) || r.AccountId != c.Me.Id)
                s.Reservations[requestId] = r = new Reservation(s.NextId(), c.Me.Id, characterId, PortalState.NewToken() + PortalState.NewToken(), PortalState.NewToken(), DateTimeOffset.UtcNow.AddMinutes(2));
            return Ok(new { ok = true, permit = r.Permit, startId = r.StartId, requestId, reservationId = r.Id, expiresIn = (int)Math.Max(0, (r.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds) });
        });
        Api(app, s, "launch/release", c =>
        {
            if (s.Reservations.TryGetValue(c.Str("requestId"), out var r) && r.AccountId == c.Me.Id) s.Reservations.Remove(c.Str("requestId"));
            return Done;
        });

        MapEditionAndWhitelist(app, s);
    }

    static void MapGuilds(WebApplication app, PortalState s)
    {
        GuildMember? Mine(Guild g, Account me) => g.Members.FirstOrDefault(m => s.Characters.First(ch => ch.Id == m.CharacterId).AccountId == me.Id);
        GuildMember? Member(Guild g, string name) => s.CharacterByName(name) is { } ch ? g.Members.FirstOrDefault(m => m.CharacterId == ch.Id) : null;
        bool InGuild(Character ch) => s.Guilds.Any(g => g.Members.Any(m => m.CharacterId == ch.Id));
        Guild? Find(Call c) => s.Guilds.FirstOrDefault(g => g.Id == c.Int("guildId"));
        string NameOf(int characterId) => s.Characters.First(ch => ch.Id == characterId).Name;

        Api(app, s, "guilds", c => Ok(new
        {
            ok = true,
            guilds = s.Guilds.Where(g => Mine(g, c.Me) != null).Select(g => new { id = g.Id, name = g.Name, role = Mine(g, c.Me)!.Role, members = g.Members.Count }),
        }));
        Api(app, s, "guilds/detail", c =>
        {
            if (Find(c) is not { } g) return Fail(404, "Nie znaleziono gildii.");
            var mine = Mine(g, c.Me);
            return Ok(new
            {
                ok = true,
                guild = new
                {
                    id = g.Id, name = g.Name, description = g.Description, motd = mine is null ? null : g.Motd,
                    ownerName = NameOf(g.Members.First(m => m.Role == "leader").CharacterId), memberCount = g.Members.Count,
                    createdAt = g.CreatedAt, myRole = mine?.Role,
                    members = g.Members.Select(m => (m, ch: s.Characters.First(ch => ch.Id == m.CharacterId))).Select(x => new
                    {
                        name = x.ch.Name, role = x.m.Role, level = x.ch.Level, vocation = x.ch.Vocation, isOnline = x.ch.Online,
                        joinedAt = x.m.JoinedAt, isMine = x.ch.AccountId == c.Me.Id,
                    }),
                    invites = g.Invites.Where(i => mine?.Role is "leader" or "vice" || s.Characters.First(ch => ch.Id == i.CharacterId).AccountId == c.Me.Id)
                        .Select(i => new
                        {
                            id = i.Id, playerName = NameOf(i.CharacterId), invitedBy = i.InvitedBy, createdAt = i.CreatedAt,
                            direction = s.Characters.First(ch => ch.Id == i.CharacterId).AccountId == c.Me.Id ? "incoming" : "outgoing",
                        }),
                },
            });
        });
        Api(app, s, "guilds/create", c =>
        {
            var name = c.Str("name").Trim();
            if (!Regex.IsMatch(name, "^[A-Za-z][A-Za-z ]{2,28}$")) return Fail(400, "Nazwa gildii: 3-29 liter i spacji.");
            if (s.Guilds.Any(g => g.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return Fail(409, "Gildia o tej nazwie juz istnieje.");
            var leader = s.CharactersOf(c.Me).Where(ch => !InGuild(ch)).MaxBy(ch => ch.Level);
            if (leader is null) return Fail(409, "Zadna twoja postac nie moze zalozyc gildii.");
            s.Guilds.Add(new Guild { Id = s.NextId(), Name = name, CreatedAt = PortalState.Stamp, Members = [new() { CharacterId = leader.Id, Role = "leader", JoinedAt = PortalState.Stamp }] });
            return Done;
        });
        Api(app, s, "guilds/invite", c =>
        {
            if (Find(c) is not { } g) return Fail(404, "Nie znaleziono gildii.");
            if (Mine(g, c.Me) is not { Role: "leader" or "vice" } mine) return Fail(403, "Brak uprawnien w gildii.");
            if (s.CharacterByName(c.Str("playerName")) is not { } ch) return Fail(404, "Nie znaleziono postaci.");
            if (InGuild(ch) || g.Invites.Any(i => i.CharacterId == ch.Id)) return Fail(409, "Ta postac jest juz w gildii albo zaproszona.");
            g.Invites.Add(new GuildInvite { Id = s.NextId(), CharacterId = ch.Id, InvitedBy = NameOf(mine.CharacterId), CreatedAt = PortalState.Stamp });
            return Done;
        });
        Api(app, s, "guilds/invite/respond", c =>
        {
            var g = s.Guilds.FirstOrDefault(x => x.Invites.Any(i => i.Id == c.Int("inviteId")));
            var invite = g?.Invites.First(i => i.Id == c.Int("inviteId"));
            if (g is null || invite is null || c.MyCharacter(invite.CharacterId) is not { } ch) return Fail(404, "Nie znaleziono zaproszenia.");
            g.Invites.Remove(invite);
            if (!c.Bool("accept")) return Done;
            if (InGuild(ch)) return Fail(409, "Ta postac jest juz w gildii.");
            g.Members.Add(new GuildMember { CharacterId = ch.Id, Role = "member", JoinedAt = PortalState.Stamp });
            return Done;
        });
        Api(app, s, "guilds/member/remove", c =>
        {
            if (Find(c) is not { } g) return Fail(404, "Nie znaleziono gildii.");
            if (Member(g, c.Str("playerName")) is not { } target) return Fail(404, "Tej postaci nie ma w gildii.");
            var mine = Mine(g, c.Me);
            var own = s.Characters.First(ch => ch.Id == target.CharacterId).AccountId == c.Me.Id;
            if (target.Role == "leader" || !(own || mine?.Role == "leader" || (mine?.Role == "vice" && target.Role == "member")))
                return Fail(403, "Brak uprawnien w gildii.");
            g.Members.Remove(target);
            return Done;
        });
        Api(app, s, "guilds/member/role", c =>
        {
            if (Find(c) is not { } g) return Fail(404, "Nie znaleziono gildii.");
            if (Mine(g, c.Me)?.Role != "leader") return Fail(403, "Role zmienia tylko lider.");
            if (c.Str("role") is not ("member" or "vice")) return Fail(400, "Nieznana rola.");
            if (Member(g, c.Str("playerName")) is not { Role: not "leader" } target) return Fail(404, "Tej postaci nie ma w gildii.");
            target.Role = c.Str("role");
            return Done;
        });
        Api(app, s, "guilds/update", c =>
        {
            if (Find(c) is not { } g) return Fail(404, "Nie znaleziono gildii.");
            if (Mine(g, c.Me) is not { Role: "leader" or "vice" }) return Fail(403, "Brak uprawnien w gildii.");
            if (c.Str("description").Length > 500 || c.Str("motd").Length > 255) return Fail(400, "Opis do 500 znakow, wiadomosc dnia do 255.");
            g.Description = c.Str("description");
            g.Motd = c.Str("motd");
            return Done;
        });
    }
}
