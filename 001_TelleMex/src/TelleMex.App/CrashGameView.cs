/*
 * A WPF view for a crash-style betting round. BuildUi builds the controls, ties the bet and target
 * boxes to fields, and starts LoadAsync, which reads the balance, bet limits, default bet and
 * recent rounds from /api/crash. PlayAsync posts the bet and target to the same endpoint while a
 * timer animates a rising multiplier. It then shows the server's crash point, outcome and new
 * balance, and adds a row to the top of the history. The input handlers, LoadAsync and PlayAsync
 * share the bet, target, limit and balance fields, and the busy flag stops PlayAsync from starting
 * a second round while one is pending.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json.Nodes;
using System;
using System.Linq;
using System.Text.Json;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace TelleMex.App;

public sealed class CrashGameView : CasinoGameBase
{
    private int balance;
    private bool busy;
    /// <summary>
    /// These defaults apply until LoadAsync replaces them from the server config, which falls back
    /// to the same values.
    /// </summary>
    private int minBet = 10, maxBet = 2000;
    private int bet = 100;
    /// <summary>
    /// The cashout multiplier sent with each round; the target box handler and PlayAsync both keep
    /// it at 1.01 or above.
    /// </summary>
    private double target = 2.0;
    /// <summary>
    /// Only drives the animation and is reset to 1.0 each round; the shown result comes from the
    /// server.
    /// </summary>
    private double displayMult = 1.0;

    private TextBlock balanceLbl = new TextBlock();
    private TextBlock multDisplay = new TextBlock();
    private TextBlock resultLbl = new TextBlock();
    private TextBox betTb = new TextBox();
    private TextBox targetTb = new TextBox();
    private Button playBtn = new Button();
    private StackPanel historyPanel = new StackPanel();
    /// <summary>
    /// PlayAsync replaces this with a fresh timer every round.
    /// </summary>
    private DispatcherTimer animTimer = new DispatcherTimer();

    public CrashGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        betTb = BetInput(bet, minBet, maxBet);
        targetTb = new TextBox
        {
            Text = "2.00", FontSize = 15, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White, Background = Brushes.Transparent,
            BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 80
        };
        playBtn = ActionBtn("🚀 Leć!", new LinearGradientBrush(Color.FromRgb(10, 106, 64), Color.FromRgb(26, 160, 96), 0));
        multDisplay = new TextBlock
        {
            Text = "1.00×", FontSize = 52, FontWeight = FontWeights.Black,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = CasinoHub.BrGreen,
            Margin = new Thickness(0, 10, 0, 10)
        };
        resultLbl = new TextBlock
        {
            Text = "Ustaw mnożnik i zakład", FontSize = 13,
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = CasinoHub.BrMuted
        };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = CasinoHub.BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new StackPanel();

        // Text that isn't an integer leaves bet unchanged, and the clamped value is not written
        // back to the box.
        betTb.TextChanged += (_, _) => { if (int.TryParse(betTb.Text, out var v)) bet = ClampBet(v, minBet, maxBet); };
        // Invariant culture makes "2.5" parse the same in any locale; the value is rounded to two
        // places and then floored, so "1.004" becomes 1.00 and then 1.01.
        targetTb.TextChanged += (_, _) => { if (double.TryParse(targetTb.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var v)) target = Math.Max(1.01, Math.Round(v, 2)); };
        playBtn.Click += async (_, _) => await PlayAsync();

        // The half, double and max actions write the new bet back to betTb, which fires
        // TextChanged and parses it again; max bets the smaller of maxBet and the current balance.
        var betRow = BetRow(betTb, minBet, maxBet,
            () => { bet = ClampBet(bet / 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(bet * 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet); betTb.Text = bet.ToString(); });

        var targetLbl = new TextBlock { Text = "🎯 Mnożnik celu:", FontSize = 13, Foreground = CasinoHub.BrMuted, VerticalAlignment = VerticalAlignment.Center };
        var targetTag = new TextBlock { Text = "×", FontSize = 15, Foreground = CasinoHub.BrGold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0) };
        targetTb.Margin = new Thickness(8, 0, 0, 0);
        var targetRow = new StackPanel { Orientation = Orientation.Horizontal };
        targetRow.Children.Add(targetLbl);
        targetRow.Children.Add(targetTb);
        targetRow.Children.Add(targetTag);

        var targetBorder = new Border
        {
            Background = CasinoHub.BrInput, CornerRadius = new CornerRadius(8),
            BorderBrush = CasinoHub.BrBorder, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 10),
            Child = targetRow
        };

        var balRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        balRow.Children.Add(Label("Saldo", 12));
        balanceLbl.Margin = new Thickness(8, 0, 0, 0);
        balRow.Children.Add(balanceLbl);

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(Heading("🚀 Crash"));
        panel.Children.Add(Card(new StackPanel { Children = { multDisplay, resultLbl } }));
        panel.Children.Add(Card(new StackPanel { Children = { betRow, targetBorder, balRow, playBtn } }));
        panel.Children.Add(Card(new StackPanel { Children = { Heading("Historia"), historyPanel } }));

        Content = Scroll(panel);
        // Not awaited; LoadAsync catches its own exceptions and shows them in resultLbl.
        _ = LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var j = await Api.GetAsync("/api/crash");
            // A null response keeps the default limits and leaves the balance label empty.
            if (j == null) return;
            // A missing key falls back to the same default as the field initialisers, and the
            // balance falls back to 0.
            balance = j["balance"]?.GetValue<int>() ?? 0;
            minBet = j["config"]?["minBet"]?.GetValue<int>() ?? 10;
            maxBet = j["config"]?["maxBet"]?.GetValue<int>() ?? 2000;
            bet = j["config"]?["defaultBet"]?.GetValue<int>() ?? 100;
            Dispatcher.InvokeAsync(() =>
            {
                betTb.Text = bet.ToString();
                balanceLbl.Text = $"{balance:N0} TC";
                // Only the first ten recent rounds are shown, appended in the order the server
                // sent them.
                if (j["recent"]?.AsArray() is { } arr) foreach (var r in arr.Take(10)) AddHistory(r);
            });
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() =>
            {
                resultLbl.Text = "Błąd: " + ex.Message;
                resultLbl.Foreground = CasinoHub.BrRed;
            });
        }
    }

    private async Task PlayAsync()
    {
        // The guard and the disabled button keep one round at a time; the flag is cleared in
        // finally.
        if (busy) return;
        busy = true;
        SetEnabled(playBtn, false);
        resultLbl.Text = "Lecę…";
        resultLbl.Foreground = CasinoHub.BrMuted;
        displayMult = 1.0;
        multDisplay.Foreground = CasinoHub.BrGreen;
        // At 50 ms per tick with a step of 0.05, a target of 2.00 stops at its cap of 3.00 after
        // 40 ticks, or 2 seconds.
        animTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        animTimer.Tick += (_, _) =>
        {
            displayMult = Math.Min(displayMult + 0.05, target + 1.0);
            multDisplay.Text = $"{displayMult:F2}×";
        };
        animTimer.Start();
        try
        {
            // Both values are read again from the boxes at click time; here target is not rounded,
            // and unparsable text falls back to 2.0.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            target = double.TryParse(targetTb.Text, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var t) ? Math.Max(1.01, t) : 2.0;
            var j = await Api.PostAsync("/api/crash", new { betAmount = bet, target });
            // The timer stops once the response arrives, and the catch block stops it on failure.
            animTimer.Stop();

            // A server error message ends the round here; finally still clears busy and enables
            // the button again.
            if (j?["error"] is { } err)
            {
                Dispatcher.InvokeAsync(() =>
                {
                    multDisplay.Text = "BŁĄD";
                    multDisplay.Foreground = CasinoHub.BrRed;
                    resultLbl.Text = err.GetValue<string>();
                    resultLbl.Foreground = CasinoHub.BrRed;
                });
                return;
            }

            // Missing fields read as a loss at a crash point of 1.0 with no win, and the balance
            // stays unchanged.
            var crash = j?["round"]?["crashPoint"]?.GetValue<double>() ?? 1.0;
            var won = j?["round"]?["won"]?.GetValue<bool>() ?? false;
            var winAmt = j?["round"]?["winAmount"]?.GetValue<int>() ?? 0;
            balance = j?["newBalance"]?.GetValue<int>() ?? balance;

            Dispatcher.InvokeAsync(() =>
            {
                // A win shows the target, where the player cashed out; a loss shows the crash
                // point.
                multDisplay.Text = won ? $"{target:F2}×" : $"{crash:F2}×";
                multDisplay.Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed;
                resultLbl.Text = won
                    ? $"🏆 Cashout przy {target:F2}× — WYGRANA +{winAmt} TC"
                    : $"💥 Crash przy {crash:F2}× — PRZEGRANA";
                resultLbl.Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed;
                balanceLbl.Text = $"{balance:N0} TC";
                // The newest round goes at the top and the list is trimmed to 15 rows, while
                // loading adds at most 10.
                historyPanel.Children.Insert(0, HistoryItem($"{crash:F2}×", won ? $"+{winAmt}" : $"-{bet}", won, $"cel: {target:F2}×"));
                while (historyPanel.Children.Count > 15) historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
            });
        }
        catch (Exception ex)
        {
            animTimer.Stop();
            Dispatcher.InvokeAsync(() =>
            {
                multDisplay.Text = "BŁĄD";
                multDisplay.Foreground = CasinoHub.BrRed;
                resultLbl.Text = "Błąd: " + ex.Message;
                resultLbl.Foreground = CasinoHub.BrRed;
            });
        }
        finally
        {
            busy = false;
            Dispatcher.InvokeAsync(() => SetEnabled(playBtn, true));
        }
    }

    /// <summary>
    /// Adds a history row from loaded data at the bottom. A won round shows +winAmount and a lost
    /// one shows -betAmount; a missing crash point or target shows as 1.00.
    /// </summary>
    private void AddHistory(JsonNode? r)
    {
        if (r == null) return;
        var crash = r["crashPoint"]?.GetValue<double>() ?? 1;
        var won = r["won"]?.GetValue<bool>() ?? false;
        var amount = won ? (r["winAmount"]?.GetValue<int>() ?? 0) : (r["betAmount"]?.GetValue<int>() ?? 0);
        var t = r["targetMult"]?.GetValue<double>() ?? 1;
        historyPanel.Children.Add(HistoryItem($"{crash:F2}×", won ? $"+{amount}" : $"-{amount}", won, $"cel: {t:F2}×"));
    }
}
