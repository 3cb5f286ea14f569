/*
 * Shows a three-reel slot machine whose outcomes and balance come from the server at /api/slots.
 * BuildUi creates the controls, wires up the bet box and spin button, and starts LoadAsync, which
 * reads the balance and the bet limits. SpinAsync posts the bet, animates the reels locally while
 * it waits, then shows the server's symbols, win and new balance. The bet limits, bet and balance
 * fields are shared by the bet controls, both requests and the result display. The busy flag keeps
 * spins from overlapping.
 */
using System;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace TelleMex.App;

public sealed class SlotsGameView : CasinoGameBase
{
    private int balance;
    private bool busy;
    /// <summary>
    /// These defaults apply until LoadAsync replaces them with the server's configuration.
    /// </summary>
    private int minBet = 10, maxBet = 500, bet = 50;
    private TextBlock balanceLbl = new(), resultLbl = new(), reel1 = new(), reel2 = new(), reel3 = new();
    private TextBox betTb = new();
    private Button spinBtn = new();
    private StackPanel historyPanel = new();

    static readonly string[] Symbols = { "🍒", "🍋", "🍊", "🍇", "⭐", "💎", "7️⃣" };
    static readonly Random Rng = new();

    public SlotsGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        TextBlock MakeReel() => new TextBlock
        {
            Text = "🎰", FontSize = 48, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 8, 12, 8)
        };
        betTb = BetInput(bet, minBet, maxBet);
        spinBtn = ActionBtn("🎰 Kręć!", new LinearGradientBrush(Color.FromRgb(188, 68, 68), Color.FromRgb(128, 32, 160), 0));
        reel1 = MakeReel(); reel2 = MakeReel(); reel3 = MakeReel();
        resultLbl = new TextBlock { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Foreground = CasinoHub.BrMuted, Margin = new Thickness(0, 6, 0, 0) };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = CasinoHub.BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new();

        // Text that does not parse as an integer leaves the previous bet in place; parsed values
        // go through ClampBet with the current limits.
        betTb.TextChanged += (_, _) => { if (int.TryParse(betTb.Text, out var v)) bet = ClampBet(v, minBet, maxBet); };
        spinBtn.Click += async (_, _) => await SpinAsync();

        var reelsRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        reelsRow.Children.Add(reel1); reelsRow.Children.Add(reel2); reelsRow.Children.Add(reel3);
        var reelPanel = new StackPanel();
        reelPanel.Children.Add(reelsRow); reelPanel.Children.Add(resultLbl);

        var topRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        topRow.Children.Add(Label("Saldo", 12)); balanceLbl.Margin = new Thickness(8, 0, 0, 0); topRow.Children.Add(balanceLbl);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Heading("🎰 Sloty"));
        panel.Children.Add(Card(reelPanel));

        // Halve, double and max rewrite the box, which raises TextChanged again with the same
        // value. Max bets the lower of maxBet and the balance: with a limit of 500 and a balance
        // of 30, it asks ClampBet for 30.
        var betRow = BetRow(betTb, minBet, maxBet,
            () => { bet = ClampBet(bet / 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(bet * 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet); betTb.Text = bet.ToString(); });
        var controlStack = new StackPanel();
        controlStack.Children.Add(betRow); controlStack.Children.Add(topRow); controlStack.Children.Add(spinBtn);
        panel.Children.Add(Card(controlStack));

        var histStack = new StackPanel();
        histStack.Children.Add(Heading("Historia"));
        histStack.Children.Add(historyPanel);
        panel.Children.Add(Card(histStack));

        Content = Scroll(panel);
        // Started without being awaited; LoadAsync catches its own errors and reports them in the
        // result label.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var j = await Api.GetAsync("/api/slots");
            // A null reply leaves the defaults in place. A missing limit key falls back to 10, 500
            // or 50, and a missing balance falls back to 0.
            if (j == null) return;
            balance = j["balance"]?.GetValue<int>() ?? 0;
            minBet = j["config"]?["minBet"]?.GetValue<int>() ?? 10;
            maxBet = j["config"]?["maxBet"]?.GetValue<int>() ?? 500;
            bet = j["config"]?["defaultBet"]?.GetValue<int>() ?? 50;
            _ = Dispatcher.InvokeAsync(() => { betTb.Text = bet.ToString(); balanceLbl.Text = $"{balance:N0} TC"; });
        }
        catch (Exception ex) { _ = Dispatcher.InvokeAsync(() => { resultLbl.Text = "Błąd: " + ex.Message; resultLbl.Foreground = CasinoHub.BrRed; }); }
    }

    private async Task SpinAsync()
    {
        // The check and set run before the first await, on the thread that raised Click, so a
        // second click during a spin returns here.
        if (busy) return; busy = true;
        SetEnabled(spinBtn, false);
        resultLbl.Text = "Kręcę…"; resultLbl.Foreground = CasinoHub.BrMuted;
        // The ticking symbols are only an animation; the result shown at the end comes from the
        // server's reply.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(80) };
        timer.Tick += (_, _) => { reel1.Text = Symbols[Rng.Next(Symbols.Length)]; reel2.Text = Symbols[Rng.Next(Symbols.Length)]; reel3.Text = Symbols[Rng.Next(Symbols.Length)]; };
        timer.Start();
        try
        {
            // The bet is re-read from the box at spin time, so it reflects the box's current text.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            var j = await Api.PostAsync("/api/slots", new { bet });
            // Holds the animation for 800 ms after the reply, so even a fast server still shows
            // the reels spinning.
            await Task.Delay(800);

            // Returning here still runs finally, which stops the timer and re-enables the button.
            if (j?["error"] != null) { _ = Dispatcher.InvokeAsync(() => { resultLbl.Text = j["error"]!.GetValue<string>(); resultLbl.Foreground = CasinoHub.BrRed; }); return; }

            var symbols = j?["symbols"]?.AsArray();
            bool won = j?["won"]?.GetValue<bool>() ?? false;
            int winAmt = j?["winAmount"]?.GetValue<int>() ?? 0;
            // A reply without newBalance keeps the old balance.
            balance = j?["newBalance"]?.GetValue<int>() ?? balance;

            var s1 = symbols?[0]?.GetValue<string>() ?? "🎰";
            var s2 = symbols?[1]?.GetValue<string>() ?? "🎰";
            var s3 = symbols?[2]?.GetValue<string>() ?? "🎰";
            _ = Dispatcher.InvokeAsync(() =>
            {
                reel1.Text = s1; reel2.Text = s2; reel3.Text = s3;
                resultLbl.Text = won ? $"🏆 JACKPOT! {s1}{s2}{s3} — WYGRANA +{winAmt} TC" : $"❌ {s1}{s2}{s3} — PUDŁO";
                resultLbl.Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed;
                balanceLbl.Text = $"{balance:N0} TC";
                // The newest entry goes on top, and a loss shows the bet that was sent. Entries
                // past 15 are dropped from the bottom.
                historyPanel.Children.Insert(0, HistoryItem(s1 + s2 + s3, won ? $"+{winAmt}" : $"-{bet}", won));
                while (historyPanel.Children.Count > 15) historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
            });
        }
        catch (Exception ex) { _ = Dispatcher.InvokeAsync(() => { resultLbl.Text = "Błąd: " + ex.Message; resultLbl.Foreground = CasinoHub.BrRed; }); }
        finally { timer.Stop(); busy = false; _ = Dispatcher.InvokeAsync(() => SetEnabled(spinBtn, true)); }
    }
}
