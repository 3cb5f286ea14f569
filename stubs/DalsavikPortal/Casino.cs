// Stand-in of the Dalsavik portal, which can't be had: the Kasyno Hub games the launcher's CasinoApiClient calls
// (/api/crash, /api/dice, /api/roulette, /api/blackjack, /api/slots, /api/loot-boxes, /api/battles, /api/goal,
// /api/casino/giveaways, /api/annihilator). Every game is played out here against the account's Coins, within the
// bet bounds each GET sends in "config"; results come from RandomNumberGenerator. winAmount is the net gain.
using System.Security.Cryptography;
using System.Text.Json;

namespace DalsavikPortal;

public static class Casino
{
    sealed record Bounds(int MinBet, int MaxBet, int DefaultBet);
    sealed record Play(PortalState State, Account Me, JsonElement Body)
    {
        public int Int(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
        public double Dbl(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
        public string Str(string name) => Body.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString()! : "";
    }

    sealed record CrashRound(double CrashPoint, bool Won, int WinAmount, int BetAmount, double TargetMult);
    sealed record DiceRoll(int Roll, bool Won, int WinAmount, int BetAmount, string Mode);
    sealed record Card(string Value, string Suit);
    sealed record Prize(string Name, int Value, int Weight);
    sealed record LootCase(int Id, string Name, int Price, Prize[] Items);
    sealed class BlackjackRound { public int AccountId; public int Bet; public List<Card> Deck = [], Player = [], Dealer = []; }
    sealed class AnnihilatorRound { public int AccountId; public int Bet; public List<double> Mults = []; }
    sealed class Battle { public int Id; public string Name = ""; public int CaseId; public int MaxPlayers; public int CurrentPlayers; }
    sealed class Giveaway { public int Id; public string Name = ""; public int Prize; public DateTime EndsAt; public HashSet<int> Entrants = []; }

    static readonly string[] Ranks = ["A", "2", "3", "4", "5", "6", "7", "8", "9", "10", "J", "Q", "K"];
    static readonly string[] Suits = ["hearts", "diamonds", "clubs", "spades"];
    static readonly (string Symbol, double Mult)[] Reels = [("🍒", 3), ("🍋", 3), ("🍊", 4), ("🍇", 5), ("⭐", 7), ("💎", 10), ("7️⃣", 15)];
    static readonly LootCase[] Cases =
    [
        new(1, "Skrzynka brązowa", 100, [new("Mikstura many", 20, 50), new("Złoty pierścień", 90, 30), new("Smoczy miecz", 250, 15), new("Korona króla", 900, 5)]),
        new(2, "Skrzynka srebrna", 500, [new("Zbroja rycerza", 150, 45), new("Magiczna różdżka", 450, 30), new("Tarcza demona", 1100, 20), new("Skrzydła feniksa", 4000, 5)]),
        new(3, "Skrzynka złota", 2000, [new("Hełm wojownika", 700, 45), new("Łuk elfów", 1800, 30), new("Płaszcz nocy", 4200, 20), new("Smoczy wierzchowiec", 16000, 5)]),
    ];

    static int Rng(int max) => RandomNumberGenerator.GetInt32(max);
    static double Unit() => RandomNumberGenerator.GetInt32(int.MaxValue) / (double)int.MaxValue;
    static IResult Error(string message, int status = 400) => Results.Json(new { error = message }, statusCode: status);

    public static void Map(WebApplication app, PortalState state)
    {
        var crash = new Bounds(10, 2000, 100);
        var dice = new Bounds(10, 10000, 100);
        var roulette = new Bounds(10, 1000, 50);
        var small = new Bounds(10, 500, 50);
        var crashHistory = new Dictionary<int, List<CrashRound>>();
        var diceHistory = new Dictionary<int, List<DiceRoll>>();
        var rouletteResults = new List<string>();
        var blackjack = new Dictionary<string, BlackjackRound>();
        var annihilator = new Dictionary<string, AnnihilatorRound>();
        var battles = new List<Battle>
        {
            new() { Id = 1, Name = "Brązowy pojedynek", CaseId = 1, MaxPlayers = 2, CurrentPlayers = 1 },
            new() { Id = 2, Name = "Srebrna trójka", CaseId = 2, MaxPlayers = 3, CurrentPlayers = 2 },
            new() { Id = 3, Name = "Złota czwórka", CaseId = 3, MaxPlayers = 4, CurrentPlayers = 1 },
        };
        var giveaways = new List<Giveaway>();
        var lastGiveaway = 0;

        object Status(Play p, Bounds b) => new { balance = p.Me.Coins, config = b };
        IResult? BetError(Play p, Bounds b, int bet)
            => bet < b.MinBet || bet > b.MaxBet ? Error($"Zakład musi wynosić od {b.MinBet} do {b.MaxBet} TC.")
               : bet > p.Me.Coins ? Error("Za mało monet na koncie.") : null;

        Route(app, state, "/api/crash", p => Results.Json(new { balance = p.Me.Coins, config = crash, recent = History(crashHistory, p.Me) }), p =>
        {
            int bet = p.Int("betAmount");
            var target = Math.Round(p.Dbl("target"), 2);
            if (BetError(p, crash, bet) is { } err) return err;
            if (target < 1.01) return Error("Mnożnik celu musi wynosić co najmniej 1.01.");
            // House edge 3%: P(crash ≥ x) = 0.97 / x.
            var point = Math.Max(1.0, Math.Floor(97.0 / (1.0 - Unit() * 0.999999)) / 100.0);
            var won = point >= target;
            var gain = won ? (int)(bet * target) - bet : 0;
            p.Me.Coins += won ? gain : -bet;
            var round = new CrashRound(point, won, gain, bet, target);
            Remember(crashHistory, p.Me, round);
            return Results.Json(new { round = new { crashPoint = point, won, winAmount = gain }, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/dice", p => Results.Json(new { balance = p.Me.Coins, config = dice, recent = History(diceHistory, p.Me) }), p =>
        {
            int bet = p.Int("betAmount");
            var chance = p.Dbl("chance");
            var mode = p.Str("mode");
            if (BetError(p, dice, bet) is { } err) return err;
            if (chance is < 1 or > 97 || mode is not ("under" or "over")) return Error("Nieprawidłowa szansa lub tryb.");
            var roll = Rng(10000);
            var t = (int)(chance * 100);
            var won = mode == "under" ? roll < t : roll > 10000 - t - 1;
            var mult = Math.Round(0.97 / (chance / 100.0), 4);
            var gain = won ? (int)(bet * mult) - bet : 0;
            p.Me.Coins += won ? gain : -bet;
            Remember(diceHistory, p.Me, new DiceRoll(roll, won, gain, bet, mode));
            return Results.Json(new { roll, won, winAmount = gain, payoutMult = mult, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/roulette", p => Results.Json(new { balance = p.Me.Coins, config = roulette, previous = rouletteResults.Take(12).ToList() }), p =>
        {
            int bet = p.Int("bet");
            var choice = p.Str("choice");
            if (BetError(p, roulette, bet) is { } err) return err;
            if (choice is not ("red" or "grey" or "green")) return Error("Wybierz kolor: czerwony, szary lub zielony.");
            // 15 fields: 0 green (×14), 1–7 red (×2), 8–14 grey (×2).
            var field = Rng(15);
            var result = field == 0 ? "green" : field <= 7 ? "red" : "grey";
            var won = result == choice;
            var gain = won ? bet * (result == "green" ? 13 : 1) : 0;
            p.Me.Coins += won ? gain : -bet;
            rouletteResults.Insert(0, result);
            if (rouletteResults.Count > 50) rouletteResults.RemoveAt(50);
            return Results.Json(new { round = new { result, won, winAmount = gain }, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/blackjack", p => Results.Json(Status(p, small)), p =>
        {
            var action = p.Str("action");
            if (action == "deal")
            {
                int bet = p.Int("bet");
                if (BetError(p, small, bet) is { } err) return err;
                var r = new BlackjackRound { AccountId = p.Me.Id, Bet = bet };
                foreach (var suit in Suits) foreach (var rank in Ranks) r.Deck.Insert(Rng(r.Deck.Count + 1), new Card(rank, suit));
                p.Me.Coins -= bet;
                Draw(r, r.Player); Draw(r, r.Dealer); Draw(r, r.Player); Draw(r, r.Dealer);
                var id = PortalState.NewToken();
                if (HandValue(r.Player) < 21) { blackjack[id] = r; return BlackjackJson(p, id, r, "playing", false, 0); }
                // Natural 21: paid 3:2, or a push against the dealer's own blackjack.
                if (HandValue(r.Dealer) == 21) { p.Me.Coins += bet; return BlackjackJson(p, id, r, "push", false, 0); }
                p.Me.Coins += bet + bet * 3 / 2;
                return BlackjackJson(p, id, r, "player_blackjack", true, bet * 3 / 2);
            }
            var roundId = p.Str("roundId");
            if (!blackjack.TryGetValue(roundId, out var round) || round.AccountId != p.Me.Id) return Error("Nie ma takiego rozdania.", 404);
            switch (action)
            {
                case "hit":
                    Draw(round, round.Player);
                    if (HandValue(round.Player) <= 21) return BlackjackJson(p, roundId, round, "playing", false, 0);
                    blackjack.Remove(roundId);
                    return BlackjackJson(p, roundId, round, "player_bust", false, 0);
                case "double":
                    if (round.Player.Count != 2) return Error("Podwojić można tylko przy dwóch kartach.");
                    if (p.Me.Coins < round.Bet) return Error("Za mało monet na koncie.");
                    p.Me.Coins -= round.Bet;
                    round.Bet *= 2;
                    Draw(round, round.Player);
                    if (HandValue(round.Player) > 21) { blackjack.Remove(roundId); return BlackjackJson(p, roundId, round, "player_bust", false, 0); }
                    goto case "stand";
                case "stand":
                    blackjack.Remove(roundId);
                    while (HandValue(round.Dealer) < 17) Draw(round, round.Dealer);
                    int player = HandValue(round.Player), dealer = HandValue(round.Dealer);
                    if (dealer > 21 || player > dealer)
                    {
                        p.Me.Coins += round.Bet * 2;
                        return BlackjackJson(p, roundId, round, dealer > 21 ? "dealer_bust" : "complete", true, round.Bet);
                    }
                    if (player == dealer) { p.Me.Coins += round.Bet; return BlackjackJson(p, roundId, round, "push", false, 0); }
                    return BlackjackJson(p, roundId, round, "complete", false, 0);
                default:
                    return Error("Nieznana akcja.");
            }
        });

        Route(app, state, "/api/slots", p => Results.Json(Status(p, small)), p =>
        {
            int bet = p.Int("bet");
            if (BetError(p, small, bet) is { } err) return err;
            var reels = new[] { Reels[Rng(Reels.Length)], Reels[Rng(Reels.Length)], Reels[Rng(Reels.Length)] };
            var won = reels[0] == reels[1] && reels[1] == reels[2];
            var gain = won ? (int)(bet * reels[0].Mult) - bet : 0;
            p.Me.Coins += won ? gain : -bet;
            return Results.Json(new { symbols = reels.Select(r => r.Symbol).ToList(), won, winAmount = gain, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/loot-boxes", p => Results.Json(new { balance = p.Me.Coins, cases = Cases.Select(c => new { id = c.Id, name = c.Name, price = c.Price }) }), p =>
        {
            var box = Cases.FirstOrDefault(c => c.Id == p.Int("caseId"));
            if (box is null) return Error("Nie ma takiej skrzynki.", 404);
            if (p.Me.Coins < box.Price) return Error("Za mało monet na koncie.");
            var item = Open(box);
            p.Me.Coins += item.Value - box.Price;
            return Results.Json(new { item = item.Name, value = item.Value, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/battles", p => Results.Json(new
        {
            balance = p.Me.Coins,
            battles = battles.Select(b => new { id = b.Id, name = b.Name, cost = Cases.First(c => c.Id == b.CaseId).Price, currentPlayers = b.CurrentPlayers, maxPlayers = b.MaxPlayers }).ToList(),
        }), p =>
        {
            var battle = battles.FirstOrDefault(b => b.Id == p.Int("battleId"));
            if (battle is null || p.Str("action") != "join") return Error("Nie ma takiej bitwy.", 404);
            var box = Cases.First(c => c.Id == battle.CaseId);
            if (p.Me.Coins < box.Price) return Error("Za mało monet na koncie.");
            // The player takes a free seat, the rest fill up; every seat opens the battle's case, the best pull takes the lot.
            var pulls = Enumerable.Range(0, battle.MaxPlayers).Select(_ => Open(box).Value).ToList();
            var won = pulls[0] > pulls.Skip(1).Max();
            var pot = pulls.Sum();
            p.Me.Coins += (won ? pot : 0) - box.Price;
            battle.CurrentPlayers = 1 + Rng(battle.MaxPlayers - 1);
            return Results.Json(new { won, winAmount = won ? pot - box.Price : 0, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/goal", p => Results.Json(Status(p, small)), p =>
        {
            int bet = p.Int("bet");
            var choice = p.Str("choice");
            if (BetError(p, small, bet) is { } err) return err;
            if (choice is not ("left" or "center" or "right")) return Error("Wybierz kierunek strzału.");
            // The keeper dives one of three ways; a goal pays ×1.45.
            var result = new[] { "left", "center", "right" }[Rng(3)];
            var won = result != choice;
            var gain = won ? (int)(bet * 1.45) - bet : 0;
            p.Me.Coins += won ? gain : -bet;
            return Results.Json(new { won, winAmount = gain, result, newBalance = p.Me.Coins });
        });

        Route(app, state, "/api/casino/giveaways", p =>
        {
            // Ended giveaways are drawn among their entrants and replaced by a fresh one.
            foreach (var g in giveaways.Where(g => g.EndsAt <= DateTime.Now).ToList())
            {
                if (g.Entrants.Count > 0 && state.AccountById(g.Entrants.ElementAt(Rng(g.Entrants.Count))) is { } winner) winner.Coins += g.Prize;
                giveaways.Remove(g);
            }
            while (giveaways.Count < 2)
            {
                var id = ++lastGiveaway;
                giveaways.Add(new Giveaway { Id = id, Name = $"Giveaway #{id}", Prize = (1 + Rng(10)) * 500, EndsAt = DateTime.Now.AddMinutes(5 + Rng(55)) });
            }
            return Results.Json(new
            {
                balance = p.Me.Coins,
                giveaways = giveaways.Select(g => new { id = g.Id, name = g.Name, prize = g.Prize, endsAt = g.EndsAt.ToString("yyyy-MM-dd HH:mm"), entered = g.Entrants.Contains(p.Me.Id) }).ToList(),
            });
        }, null);
        app.MapPost("/api/casino/giveaways/{id:int}/enter", (HttpContext http, int id) => Run(http, state, default, p =>
        {
            var g = giveaways.FirstOrDefault(x => x.Id == id && x.EndsAt > DateTime.Now);
            if (g is null) return Error("Nie ma takiego giveawayu.", 404);
            return g.Entrants.Add(p.Me.Id) ? Results.Json(new { ok = true }) : Error("Już jesteś zapisany.");
        }));

        Route(app, state, "/api/annihilator", p => Results.Json(Status(p, small)), p =>
        {
            var action = p.Str("action");
            if (action == "start")
            {
                int bet = p.Int("bet");
                if (BetError(p, small, bet) is { } err) return err;
                p.Me.Coins -= bet;
                var id = PortalState.NewToken();
                annihilator[id] = new AnnihilatorRound { AccountId = p.Me.Id, Bet = bet };
                return Results.Json(new { roundId = id, mults = Array.Empty<double>(), nextSurviveChance = SurviveChance(0), over = false, won = false, winAmount = 0, newBalance = p.Me.Coins });
            }
            var roundId = p.Str("roundId");
            if (!annihilator.TryGetValue(roundId, out var r) || r.AccountId != p.Me.Id) return Error("Nie ma takiej rundy.", 404);
            if (action == "advance")
            {
                // Each step survives less often and pays more: step multiplier = 0.97 / chance.
                var chance = SurviveChance(r.Mults.Count);
                if (Unit() >= chance)
                {
                    annihilator.Remove(roundId);
                    return Results.Json(new { roundId, mults = r.Mults.ToList(), nextSurviveChance = 0.0, over = true, won = false, winAmount = 0, newBalance = p.Me.Coins });
                }
                r.Mults.Add(Math.Round(0.97 / chance, 2));
                return Results.Json(new { roundId, mults = r.Mults.ToList(), nextSurviveChance = SurviveChance(r.Mults.Count), over = false, won = false, winAmount = 0, newBalance = p.Me.Coins });
            }
            if (action != "cashout") return Error("Nieznana akcja.");
            annihilator.Remove(roundId);
            var payout = (int)(r.Bet * r.Mults.Aggregate(1.0, (a, m) => a * m));
            p.Me.Coins += payout;
            return Results.Json(new { roundId, mults = r.Mults.ToList(), nextSurviveChance = 0.0, over = true, won = true, winAmount = payout - r.Bet, newBalance = p.Me.Coins });
        });
    }

    static void Route(WebApplication app, PortalState state, string path, Func<Play, IResult> get, Func<Play, IResult>? post)
    {
        app.MapGet(path, (HttpContext http) => Run(http, state, default, get));
        if (post is null) return;
        app.MapPost(path, async (HttpContext http) =>
        {
            try
            {
                using var doc = await JsonDocument.ParseAsync(http.Request.Body);
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return Error("Nieprawidłowe żądanie.");
                return Run(http, state, doc.RootElement.Clone(), post);
            }
            catch (JsonException) { return Error("Nieprawidłowe żądanie."); }
        });
    }

    static IResult Run(HttpContext http, PortalState state, JsonElement body, Func<Play, IResult> handler)
    {
        lock (state)
        {
            var me = state.AccountFor(http);
            return me is null ? Error("Sesja wygasła — zaloguj się ponownie.", 401) : handler(new Play(state, me, body));
        }
    }

    static List<T> History<T>(Dictionary<int, List<T>> all, Account me) => all.TryGetValue(me.Id, out var list) ? list.ToList() : [];

    static void Remember<T>(Dictionary<int, List<T>> all, Account me, T entry)
    {
        if (!all.TryGetValue(me.Id, out var list)) all[me.Id] = list = [];
        list.Insert(0, entry);
        if (list.Count > 15) list.RemoveAt(15);
    }

    static Prize Open(LootCase box)
    {
        var roll = Rng(box.Items.Sum(i => i.Weight));
        foreach (var item in box.Items) if ((roll -= item.Weight) < 0) return item;
        return box.Items[^1];
    }

    static double SurviveChance(int step) => Math.Max(0.3, Math.Round(0.8 - 0.1 * step, 2));

    static void Draw(BlackjackRound r, List<Card> hand) { hand.Add(r.Deck[^1]); r.Deck.RemoveAt(r.Deck.Count - 1); }

    static int HandValue(IEnumerable<Card> hand)
    {
        int total = 0, aces = 0;
        foreach (var c in hand)
        {
            if (c.Value == "A") { aces++; total += 11; }
            else total += c.Value is "J" or "Q" or "K" ? 10 : int.Parse(c.Value);
        }
        for (; total > 21 && aces > 0; aces--) total -= 10;
        return total;
    }

    static IResult BlackjackJson(Play p, string roundId, BlackjackRound r, string state, bool won, int gain)
    {
        // While the hand is on, only the dealer's first card is shown.
        var dealer = state == "playing" ? r.Dealer.Take(1).ToList() : r.Dealer;
        return Results.Json(new
        {
            roundId, state,
            playerHand = r.Player.Select(c => new { value = c.Value, suit = c.Suit }).ToList(),
            dealerHand = dealer.Select(c => new { value = c.Value, suit = c.Suit }).ToList(),
            playerValue = HandValue(r.Player), dealerValue = HandValue(dealer),
            won, winAmount = gain, newBalance = p.Me.Coins,
        });
    }
}
