/*
 * Runs a dice game in which the player picks a win chance and an UNDER or OVER side, then sends a
 * bet to the server and shows the roll it returns. BuildUi creates the controls, wires their
 * events and starts LoadAsync, which fetches the balance, bet limits, default bet and recent
 * rolls. Each change to the slider, bet or mode calls UpdateMult to redraw the targets,
 * multiplier, potential profit and balance. RollAsync sends the wager, stores the returned balance
 * and adds a history row at the top. After server calls, UI writes go through the Dispatcher, and
 * the busy flag allows one roll request at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class DiceGameView : CasinoGameBase
{
    /// <summary>
    /// Balance as last reported by the server; it is only replaced by LoadAsync or by a roll
    /// response, never adjusted locally.
    /// </summary>
    int balance = 0;
    int minBet = 10, maxBet = 10000, bet = 100;
    /// <summary>
    /// Win chance in percent, copied from the slider; the slider does not snap, so it can be
    /// fractional, such as 50.37.
    /// </summary>
    double winChance = 50;
    string mode = "under";
    bool busy = false;

    TextBlock balanceLbl = new(), rollDisplay = new(), multLbl = new(), profitLbl = new(), statusLbl = new();
    TextBox betTb = new();
    Button rollBtn = new(), underBtn = new(), overBtn = new();
    Slider chanceSlider = new();
    StackPanel historyPanel = new();

    public DiceGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        betTb = BetInput(bet, minBet, maxBet);
        rollBtn = ActionBtn("🎲 Rzuć kością", new LinearGradientBrush(Color.FromRgb(145,48,222),Color.FromRgb(63,140,255),0));

        underBtn = SmallBtn("UNDER  ?"); overBtn = SmallBtn("OVER  ?");
        underBtn.MinWidth = overBtn.MinWidth = 100; underBtn.Background = CasinoHub.BrGold; underBtn.Foreground = CasinoHub.BrNavy;
        overBtn.Margin = new Thickness(8,0,0,0);

        rollDisplay = new TextBlock { Text="????", FontSize=42, FontWeight=FontWeights.Black, FontFamily=new FontFamily("Consolas"), HorizontalAlignment=System.Windows.HorizontalAlignment.Center, Foreground=Brushes.White };
        statusLbl = new TextBlock { FontSize=13, HorizontalAlignment=System.Windows.HorizontalAlignment.Center, Foreground=CasinoHub.BrMuted };

        balanceLbl = new TextBlock { FontSize=13, Foreground=CasinoHub.BrGold, FontWeight=FontWeights.SemiBold };
        multLbl    = new TextBlock { FontSize=12, Foreground=CasinoHub.BrMuted };
        profitLbl  = new TextBlock { FontSize=12, Foreground=CasinoHub.BrGreen };
        historyPanel = new StackPanel();

        chanceSlider = new Slider { Minimum=1, Maximum=97, Value=50, SmallChange=1, LargeChange=5, Margin=new Thickness(0,4,0,4) };
        chanceSlider.ValueChanged += (_,e) => { winChance = e.NewValue; UpdateMult(); };
        // Only text that parses updates the bet; other text leaves the previous bet in place. When
        // code writes to betTb.Text, that also passes through here.
        betTb.TextChanged += (_,_) => { if (int.TryParse(betTb.Text, out int b)) { bet=ClampBet(b,minBet,maxBet); UpdateMult(); } };
        rollBtn.Click += async (_,_) => await RollAsync();
        underBtn.Click += (_,_) => SetMode("under");
        overBtn.Click  += (_,_) => SetMode("over");

        // The three actions halve the bet, double it, or set it to the balance capped at maxBet.
        // Each result goes through ClampBet and is written back to the text box, which fires
        // TextChanged again.
        var betRow = BetRow(betTb, minBet, maxBet,
            () => { bet=ClampBet(bet/2,minBet,maxBet); betTb.Text=bet.ToString(); },
            () => { bet=ClampBet(bet*2,minBet,maxBet); betTb.Text=bet.ToString(); },
            () => { bet=ClampBet(Math.Min(maxBet,balance),minBet,maxBet); betTb.Text=bet.ToString(); });

        var modeRow = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new Thickness(0,0,0,10) };
        modeRow.Children.Add(underBtn); modeRow.Children.Add(overBtn);
        var infoRow = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new Thickness(0,0,0,10) };
        infoRow.Children.Add(new StackPanel { Children={ Label("Szansa",12), multLbl } });
        infoRow.Children.Add(new StackPanel { Margin=new Thickness(20,0,0,0), Children={ Label("Mnożnik",12), profitLbl } });
        infoRow.Children.Add(new StackPanel { Margin=new Thickness(20,0,0,0), Children={ Label("Saldo",12), balanceLbl } });

        var rollCard = Card(new StackPanel { Children={ rollDisplay, statusLbl } }, new Thickness(0,0,0,10));
        var sliderCont = new StackPanel { Children={ Label("Szansa wygranej",12), chanceSlider, modeRow, betRow, infoRow, rollBtn } };
        var sliderCard = Card(sliderCont, new Thickness(0, 0, 0, 10));
        var histCard   = Card(new StackPanel { Children={ Heading("Historia"), historyPanel } }, null);

        Content = Scroll(new StackPanel { Margin=new Thickness(16), Children={
            Heading("🎲 Kości"), rollCard,sliderCard,histCard } });
        // Fills the labels from the initial field values before LoadAsync replaces them; LoadAsync
        // is not awaited, so the view appears at once.
        UpdateMult();
        _ = LoadAsync();
    }

    /// <summary>
    /// Changes only the selected side and the button highlighting; mode does not enter the
    /// multiplier, so UpdateMult just refreshes the labels.
    /// </summary>
    void SetMode(string m) {
        mode = m;
        underBtn.Background = m=="under" ? CasinoHub.BrGold : CasinoHub.BrInput;
        underBtn.Foreground = m=="under" ? CasinoHub.BrNavy : CasinoHub.BrMuted;
        overBtn.Background  = m=="over"  ? CasinoHub.BrGold : CasinoHub.BrInput;
        overBtn.Foreground  = m=="over"  ? CasinoHub.BrNavy : CasinoHub.BrMuted;
        UpdateMult();
    }

    void UpdateMult() {
        // Targets are in hundredths of a percent on a 0–9999 scale: at 50%, t is 5000 and overT is
        // 10000-5000-1 = 4999. Any digits beyond two decimals are truncated.
        int t = (int)(winChance*100), overT = 10000-t-1;
        underBtn.Content = $"UNDER  {t}";
        overBtn.Content  = $"OVER  {overT}";
        // Divides 0.97 by the probability: at 50% the multiplier is 0.97/0.5 = 1.94, and at the
        // slider minimum of 1% it is 97.
        double mult = 0.97 / (winChance/100.0);
        multLbl.Text = $"{winChance:F2}%  ×{mult:F4}";
        // For a 100 TC bet at 50%, (int)(100*1.94)-100 = 94. Math.Max keeps the displayed profit
        // from going negative near 97%, where the multiplier is about 1.0.
        int profit = Math.Max(0,(int)(bet*mult)-bet);
        profitLbl.Text = $"+{profit} TC";
        balanceLbl.Text = $"{balance:N0} TC";
    }

    /// <summary>
    /// The numbers are read before the Dispatcher call; missing config values fall back to the same
    /// values as the field initializers, and a null response changes nothing.
    /// </summary>
    async Task LoadAsync() {
        try {
            var d = await Api.GetAsync("/api/dice"); if (d==null) return;
            balance = d["balance"]?.GetValue<int>()??0;
            minBet = d["config"]?["minBet"]?.GetValue<int>()??10;
            maxBet = d["config"]?["maxBet"]?.GetValue<int>()??10000;
            bet = d["config"]?["defaultBet"]?.GetValue<int>()??100;
            _ = Dispatcher.InvokeAsync(() => {
                // Setting the text fires TextChanged, which clamps the loaded bet against the
                // newly loaded limits.
                betTb.Text = bet.ToString(); UpdateMult();
                historyPanel.Children.Clear();
                var recent=d["recent"]?.AsArray();
                // Shows at most ten recent rolls, appended in the order the server returns them.
                if (recent!=null) foreach (var r in recent.Take(10)) AddHistory(r);
            });
        } catch (Exception ex) { _ = Dispatcher.InvokeAsync(()=>statusLbl.Text="Błąd: "+ex.Message); }
    }

    async Task RollAsync() {
        // The flag is checked and set before any await, so a second click during a pending request
        // returns here.
        if (busy) return;
        busy=true; SetEnabled(rollBtn,false);
        statusLbl.Text="Rzucam…"; statusLbl.Foreground=CasinoHub.BrMuted;
        rollDisplay.Text="????"; rollDisplay.Foreground=Brushes.White;
        try {
            // The bet is read again from the text box just before sending, so the wager reflects
            // the box at click time and not only the last value TextChanged accepted.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            var resp = await Api.PostAsync("/api/dice", new { betAmount=bet, mode, chance=winChance });
            // A server error only updates the status text; the finally block still clears busy and
            // re-enables the button.
            var err  = resp?["error"]; if (err!=null) { _ = Dispatcher.InvokeAsync(()=>statusLbl.Text=err.GetValue<string>()); return; }
            // Missing fields default to roll 0, a loss and the current balance, so a partial
            // response leaves the balance as it was.
            int roll=resp?["roll"]?.GetValue<int>()??0, nbal=resp?["newBalance"]?.GetValue<int>()??balance;
            bool won=resp?["won"]?.GetValue<bool>()??false; int winAmt=resp?["winAmount"]?.GetValue<int>()??0;
            double pm=resp?["payoutMult"]?.GetValue<double>()??1.0;
            balance=nbal;
            _ = Dispatcher.InvokeAsync(() => {
                rollDisplay.Text=roll.ToString("D4"); rollDisplay.Foreground=won?CasinoHub.BrGreen:CasinoHub.BrRed;
                statusLbl.Text=won?$"🏆 WYGRANA +{winAmt} TC":"❌ PRZEGRANA";
                statusLbl.Foreground=won?CasinoHub.BrGreen:CasinoHub.BrRed;
                UpdateMult();
                // New rolls go on top as four digits (42 becomes 0042); the loop below keeps only
                // the newest 15.
                historyPanel.Children.Insert(0, HistoryItem(roll.ToString("D4"),won?$"+{winAmt}":$"-{bet}",won,$"{mode.ToUpper()} | ×{pm:F2}"));
                while(historyPanel.Children.Count>15) historyPanel.Children.RemoveAt(historyPanel.Children.Count-1);
            });
        } catch (Exception ex) { _ = Dispatcher.InvokeAsync(()=>statusLbl.Text="Błąd: "+ex.Message); }
        finally { busy=false; _=Dispatcher.InvokeAsync(()=>SetEnabled(rollBtn,true)); }
    }

    void AddHistory(JsonNode? r) {
        if (r==null) return;
        int roll=r["roll"]?.GetValue<int>()??0; bool won=r["won"]?.GetValue<bool>()??false;
        // Wins show the recorded winAmount and losses the betAmount; an entry without a mode gets
        // an empty tag.
        int amt=won?r["winAmount"]?.GetValue<int>()??0:r["betAmount"]?.GetValue<int>()??0;
        string entryMode=r["mode"]?.GetValue<string>()??"";
        historyPanel.Children.Add(HistoryItem(roll.ToString("D4"),won?$"+{amt}":$"-{amt}",won,entryMode.ToUpper()));
    }
}
