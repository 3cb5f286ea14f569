/*
 * Runs a three-way shot game against a server endpoint. BuildUi lays out the field display, bet
 * controls, direction buttons and history list, then starts LoadAsync, which reads the balance and
 * bet limits from GET /api/goal. Each direction button calls PlayAsync with its choice. PlayAsync
 * posts the bet and choice to the same path and shows the won flag, payout, keeper side and new
 * balance from the reply. The balance, bet, minBet and maxBet fields are shared by the load step,
 * the bet controls and the play step, and busy stops a second shot from starting while one is
 * pending.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using static TelleMex.App.CasinoHub;

namespace TelleMex.App;

public sealed class GoalGameView : CasinoGameBase
{
    /// <summary>
    /// These defaults stay in effect until LoadAsync overwrites them with the server's config, and
    /// they also seed the bet box built in BuildUi.
    /// </summary>
    int balance, bet = 50, minBet = 10, maxBet = 500;
    bool busy;

    TextBlock balanceLbl = new(), resultLbl = new(), fieldLbl = new();
    TextBox betTb = new();
    Button leftBtn = new(), centerBtn = new(), rightBtn = new();
    StackPanel historyPanel = new();

    public GoalGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        betTb = BetInput(bet, minBet, maxBet);
        leftBtn = ActionBtn("⬅️ Lewo", new SolidColorBrush(Color.FromRgb(26, 80, 154)));
        centerBtn = ActionBtn("⬆️ Środek", new SolidColorBrush(Color.FromRgb(10, 106, 64)));
        rightBtn = ActionBtn("➡️ Prawo", new SolidColorBrush(Color.FromRgb(26, 80, 154)));

        centerBtn.MinWidth = rightBtn.MinWidth = leftBtn.MinWidth = 100;
        centerBtn.Margin = new Thickness(8, 0, 0, 0);
        rightBtn.Margin = new Thickness(8, 0, 0, 0);

        fieldLbl = new TextBlock
        {
            Text = "⚽ · · ·\n· · · · ·\n· · · · ·",
            FontSize = 20, FontFamily = new FontFamily("Consolas"),
            HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = BrGreen,
            Margin = new Thickness(0, 10, 0, 10),
        };
        resultLbl = new TextBlock
        {
            FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Foreground = BrMuted,
        };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new StackPanel();

        // A typed value updates bet only when the text parses as an int; non-numeric text leaves
        // the previous bet unchanged.
        betTb.TextChanged += (_, _) =>
        {
            if (int.TryParse(betTb.Text, out int v)) bet = ClampBet(v, minBet, maxBet);
        };
        leftBtn.Click += async (_, _) => await PlayAsync("left");
        centerBtn.Click += async (_, _) => await PlayAsync("center");
        rightBtn.Click += async (_, _) => await PlayAsync("right");

        // The three callbacks read the fields when clicked, so after LoadAsync they use the
        // server's limits. Halving uses integer division (75 becomes 37). The max button takes the
        // smaller of maxBet and balance, so a balance of 300 with maxBet 500 passes 300 to
        // ClampBet.
        var betSection = BetRow(betTb, minBet, maxBet,
            () => { bet = ClampBet(bet / 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(bet * 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet); betTb.Text = bet.ToString(); });

        var btnSection = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 10) };
        btnSection.Children.Add(leftBtn);
        btnSection.Children.Add(centerBtn);
        btnSection.Children.Add(rightBtn);

        var balRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        balRow.Children.Add(Label("Saldo", 12));
        balanceLbl.Margin = new Thickness(8, 0, 0, 0);
        balRow.Children.Add(balanceLbl);

        var outer = new StackPanel { Margin = new Thickness(16) };
        outer.Children.Add(Heading("⚽ Bramka"));
        outer.Children.Add(Card(new StackPanel { Children = { fieldLbl, resultLbl } }));
        outer.Children.Add(Card(new StackPanel { Children = { betSection, balRow, btnSection } }));
        outer.Children.Add(Card(new StackPanel { Children = { Heading("Historia"), historyPanel } }));

        Content = Scroll(outer);
        // The discard starts loading without blocking layout; any failure is caught inside
        // LoadAsync and shown in resultLbl.
        _ = LoadAsync();
    }

    async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var state = await Api.GetAsync("/api/goal");
            if (state is null) return;
            // Each key falls back on its own, so a reply without config still sets balance and
            // keeps the default limits (10, 500, 50).
            balance = state["balance"]?.GetValue<int>() ?? 0;
            minBet = state["config"]?["minBet"]?.GetValue<int>() ?? 10;
            maxBet = state["config"]?["maxBet"]?.GetValue<int>() ?? 500;
            bet = state["config"]?["defaultBet"]?.GetValue<int>() ?? 50;
            // The update is queued and not awaited, so LoadAsync can finish before the labels show
            // the new values.
            Dispatcher.InvokeAsync(() =>
            {
                betTb.Text = bet.ToString();
                balanceLbl.Text = $"{balance:N0} TC";
            });
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => { resultLbl.Text = $"Błąd: {ex.Message}"; resultLbl.Foreground = BrRed; });
        }
    }

    async System.Threading.Tasks.Task PlayAsync(string choice)
    {
        // The busy flag ignores clicks while a shot is in flight, and the buttons are disabled as
        // well.
        if (busy) return;
        busy = true;
        SetEnabled(leftBtn, false);
        SetEnabled(centerBtn, false);
        SetEnabled(rightBtn, false);
        resultLbl.Text = "Strzał!";
        resultLbl.Foreground = BrMuted;

        try
        {
            // The bet is re-read from the text box at play time, so the posted value is the
            // current text run through ParseBet and ClampBet, not only the last value accepted by
            // TextChanged.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            var res = await Api.PostAsync("/api/goal", new { bet, choice });
            var err = res?["error"];
            // A reply with an error key shows that text and returns early; the finally block still
            // clears busy and re-enables the buttons.
            if (err is not null)
            {
                Dispatcher.InvokeAsync(() => { resultLbl.Text = err.GetValue<string>(); resultLbl.Foreground = BrRed; });
                return;
            }

            bool won = res?["won"]?.GetValue<bool>() ?? false;
            int winAmt = res?["winAmount"]?.GetValue<int>() ?? 0;
            // A missing result falls back to the player's own choice, and a missing newBalance
            // keeps the old balance.
            string result = res?["result"]?.GetValue<string>() ?? choice;
            balance = res?["newBalance"]?.GetValue<int>() ?? balance;

            string dirEmoji = choice switch { "left" => "⬅️", "center" => "⬆️", "right" => "➡️", _ => "" };
            string resultEmoji = result switch { "left" => "⬅️", "center" => "⬆️", "right" => "➡️", _ => "" };

            Dispatcher.InvokeAsync(() =>
            {
                fieldLbl.Text = won ? $"⚽→🥅 GOL!" : $"🧤 Obrona {resultEmoji}";
                fieldLbl.Foreground = won ? BrGreen : BrRed;
                resultLbl.Text = won ? $"🏆 GOL {dirEmoji} — WYGRANA +{winAmt} TC" : $"🧤 Bramkarz obronił {resultEmoji} — PUDŁO";
                resultLbl.Foreground = won ? BrGreen : BrRed;
                balanceLbl.Text = $"{balance:N0} TC";
                // The newest entry goes on top and the list is trimmed to the 15 most recent. A
                // loss is recorded as minus the posted bet.
                historyPanel.Children.Insert(0, HistoryItem(won ? "GOL" : "PUDŁO", won ? $"+{winAmt}" : $"-{bet}", won, $"{dirEmoji} → {resultEmoji}"));
                while (historyPanel.Children.Count > 15) historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
            });
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => { resultLbl.Text = $"Błąd: {ex.Message}"; resultLbl.Foreground = BrRed; });
        }
        finally
        {
            // busy is cleared right away, while re-enabling the buttons is only queued on the
            // dispatcher.
            busy = false;
            Dispatcher.InvokeAsync(() =>
            {
                SetEnabled(leftBtn, true);
                SetEnabled(centerBtn, true);
                SetEnabled(rightBtn, true);
            });
        }
    }
}
