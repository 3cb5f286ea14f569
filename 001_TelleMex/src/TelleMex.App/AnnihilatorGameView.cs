/*
 * Drives one round of a multi-step betting game against the /api/annihilator endpoint. BuildUi
 * lays out the controls and starts LoadAsync, which fills in the balance and bet limits.
 * StartAsync posts a start with the stake and keeps the returned round id. DoActionAsync then
 * sends advance or cashout with that id until the server reports the round over. The busy flag and
 * activeRoundId gate every request, ApplyState redraws the multiplier chain and survival chance
 * from each response, and label updates are posted through the Dispatcher.
 */
using System;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class AnnihilatorGameView : CasinoGameBase
{
    private int balance;
    /// <summary>
    /// roundBet keeps the stake the current round was started with, so the loss entry in the
    /// history shows that stake even if bet is edited while the round runs.
    /// </summary>
    private int minBet = 10, maxBet = 500, bet = 50, roundBet;
    /// <summary>
    /// Set while a request is in flight; StartAsync and DoActionAsync return at once while it is
    /// set, so repeated clicks send no second request.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Round id from the start response; null means no round is running, and DoActionAsync then
    /// does nothing.
    /// </summary>
    private string? activeRoundId;

    private TextBlock balanceLbl = new();
    private TextBlock statusLbl = new();
    private TextBlock multChainLbl = new();
    private TextBlock chanceLbl = new();
    private TextBox betTb = new();
    private Button startBtn = new();
    private Button advanceBtn = new();
    private Button cashoutBtn = new();
    private StackPanel historyPanel = new();

    public AnnihilatorGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        betTb = BetInput(bet, minBet, maxBet);
        startBtn = ActionBtn("💥 Start", new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 80, 154)));
        advanceBtn = ActionBtn("⚡ Dalej", new SolidColorBrush(System.Windows.Media.Color.FromRgb(10, 106, 64)));
        cashoutBtn = ActionBtn("💰 Cashout", new SolidColorBrush(System.Windows.Media.Color.FromRgb(188, 68, 68)));
        // Advance and cashout stay disabled until a round starts; SetActionBtns later switches
        // them together with Start.
        advanceBtn.IsEnabled = cashoutBtn.IsEnabled = false;
        advanceBtn.Opacity = cashoutBtn.Opacity = 0.5;

        advanceBtn.Margin = new Thickness(8, 0, 0, 0);
        cashoutBtn.Margin = new Thickness(8, 0, 0, 0);

        multChainLbl = new TextBlock { FontSize = 24, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, Foreground = CasinoHub.BrGold, Margin = new Thickness(0, 8, 0, 4) };
        chanceLbl = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Foreground = CasinoHub.BrMuted };
        statusLbl = new TextBlock { FontSize = 13, HorizontalAlignment = HorizontalAlignment.Center, Foreground = CasinoHub.BrMuted, Margin = new Thickness(0, 6, 0, 0) };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = CasinoHub.BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new StackPanel();

        // Text that does not parse leaves bet unchanged; a parsed value is passed through ClampBet
        // with the current limits before it is stored.
        betTb.TextChanged += (_, _) => { if (int.TryParse(betTb.Text, out int v)) bet = ClampBet(v, minBet, maxBet); };
        startBtn.Click += async (_, _) => await StartAsync();
        advanceBtn.Click += async (_, _) => await DoActionAsync("advance");
        cashoutBtn.Click += async (_, _) => await DoActionAsync("cashout");

        // The three callbacks halve the bet, double it, or set it to the smaller of maxBet and
        // balance, each passed through ClampBet and written back to the box; for example bet 50
        // halves to 25, and with balance 300 and maxBet 500 the third gives 300, both before
        // clamping.
        var betBar = BetRow(betTb, minBet, maxBet,
            () => { bet = ClampBet(bet / 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(bet * 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet); betTb.Text = bet.ToString(); });

        var bRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        bRow.Children.Add(startBtn); bRow.Children.Add(advanceBtn); bRow.Children.Add(cashoutBtn);

        var balRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        balRow.Children.Add(Label("Saldo", size: 12));
        balanceLbl.Margin = new Thickness(8, 0, 0, 0);
        balRow.Children.Add(balanceLbl);

        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(Heading("💥 Annihilator"));

        var totalMultBg = new StackPanel { Children = { multChainLbl, chanceLbl, statusLbl } };
        root.Children.Add(Card(totalMultBg));
        root.Children.Add(Card(new StackPanel { Children = { betBar, balRow, bRow } }));
        root.Children.Add(Card(new StackPanel { Children = { Heading("Historia"), historyPanel } }));

        Content = Scroll(root);
        // Not awaited, so BuildUi returns while the state request runs; LoadAsync reports its own
        // errors in the status label.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var s = await Api.GetAsync("/api/annihilator");
            // A null response leaves the fields at their initial values and the labels unset.
            if (s is null) return;
            balance = (int?)s["balance"] ?? 0;
            // Missing config keys fall back to 10, 500 and 50, the same values the fields start
            // with.
            minBet = (int?)s["config"]?["minBet"] ?? 10;
            maxBet = (int?)s["config"]?["maxBet"] ?? 500;
            bet = (int?)s["config"]?["defaultBet"] ?? 50;

            // The fields are set on the calling thread; only the label writes are posted to the UI
            // thread.
            _ = Dispatcher.InvokeAsync(() =>
            {
                betTb.Text = bet.ToString();
                balanceLbl.Text = $"{balance:N0} TC";
                multChainLbl.Text = "— · —";
                statusLbl.Text = "Postaw zakład i kliknij Start";
            });
        }
        catch (Exception ex)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                statusLbl.Text = "Błąd: " + ex.Message;
                statusLbl.Foreground = CasinoHub.BrRed;
            });
        }
    }

    private async Task StartAsync()
    {
        if (busy) return;
        busy = true;
        SetEnabled(startBtn, false);
        statusLbl.Text = "Startuje…";
        try
        {
            // Re-reads the text box rather than relying on bet, then clamps it to the limits
            // loaded by LoadAsync.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            var r = await Api.PostAsync("/api/annihilator", new { bet, action = "start" });
            // A server error re-enables Start and leaves activeRoundId untouched, so no round
            // begins.
            if (r?["error"] != null)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    statusLbl.Text = r["error"]!.GetValue<string>();
                    statusLbl.Foreground = CasinoHub.BrRed;
                    SetEnabled(startBtn, true);
                });
                return;
            }
            activeRoundId = r?["roundId"]?.GetValue<string>();
            roundBet = bet;
            ApplyState(r);
            // Only reached on success, so advance and cashout become usable only once a round id
            // has been stored.
            SetActionBtns(true);
        }
        catch (Exception ex)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                statusLbl.Text = "Błąd: " + ex.Message;
                statusLbl.Foreground = CasinoHub.BrRed;
                SetEnabled(startBtn, true);
            });
        }
        finally
        {
            // Cleared in finally so an exception or early return does not leave every later click
            // ignored.
            busy = false;
        }
    }

    private async Task DoActionAsync(string action)
    {
        // Without a running round there is nothing to advance or cash out.
        if (busy || activeRoundId is null) return;
        busy = true;
        try
        {
            var r = await Api.PostAsync("/api/annihilator", new { action, roundId = activeRoundId });
            if (r?["error"] != null)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    statusLbl.Text = r["error"]!.GetValue<string>();
                    statusLbl.Foreground = CasinoHub.BrRed;
                });
                // An error here keeps the round id and the action buttons, so the player can retry
                // the same action.
                return;
            }
            bool over = r?["over"]?.GetValue<bool>() ?? false;
            bool won = r?["won"]?.GetValue<bool>() ?? false;
            int winAmt = r?["winAmount"]?.GetValue<int>() ?? 0;
            // A missing newBalance keeps the last known balance.
            balance = r?["newBalance"]?.GetValue<int>() ?? balance;

            // Drawn before the over check, so the chain from the final response is shown as well.
            ApplyState(r);

            if (over)
            {
                // Clearing the id and disabling the actions ends the round locally; Start is
                // re-enabled in the posted block below.
                activeRoundId = null;
                SetActionBtns(false);
                _ = Dispatcher.InvokeAsync(() =>
                {
                    statusLbl.Text = won ? $"🏆 Cashout — WYGRANA +{winAmt} TC" : "💥 Zannihilowany! PRZEGRANA";
                    statusLbl.Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed;
                    balanceLbl.Text = $"{balance:N0} TC";
                    SetEnabled(startBtn, true);
                    // Newest first; a win shows the server's win amount, and a loss shows the
                    // stake kept in roundBet.
                    historyPanel.Children.Insert(0, HistoryItem(won ? "Cashout" : "Zannihilowany",
                        won ? $"+{winAmt}" : $"-{roundBet}", won));
                    // Trims from the end, so at most the 15 newest entries remain.
                    while (historyPanel.Children.Count > 15)
                        historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
                });
            }
        }
        catch (Exception ex)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                statusLbl.Text = "Błąd: " + ex.Message;
                statusLbl.Foreground = CasinoHub.BrRed;
            });
        }
        finally
        {
            busy = false;
        }
    }

    private void ApplyState(JsonNode? node)
    {
        if (node == null) return;
        var mults = node["mults"]?.AsArray();
        double chance = node["nextSurviveChance"]?.GetValue<double>() ?? 0;

        // Each multiplier is formatted to two decimals and joined with arrows, so [1.2, 1.5]
        // becomes "1.20× → 1.50×"; a missing array gives a single dash.
        var chain = mults is null ? "—" :
            string.Join(" → ", mults.Select(m => $"{m?.GetValue<double>():F2}×"));

        _ = Dispatcher.InvokeAsync(() =>
        {
            // An empty array joins to an empty string, and the placeholder is shown instead.
            multChainLbl.Text = chain.Length > 0 ? chain : "— · —";
            // P0 renders a fraction as a whole percentage, so 0.75 shows as 75%; zero or a missing
            // value blanks the line.
            chanceLbl.Text = chance > 0 ? $"Szansa przeżycia: {chance:P0}" : "";
        });
    }

    private void SetActionBtns(bool enabled)
    {
        _ = Dispatcher.InvokeAsync(() =>
        {
            SetEnabled(advanceBtn, enabled);
            SetEnabled(cashoutBtn, enabled);
            // Start is always the opposite of the action buttons, so a new start and a running
            // round are never offered together.
            SetEnabled(startBtn, !enabled);
        });
    }
}
