/*
 * Runs a colour-betting roulette round against a server endpoint. BuildUi creates three colour
 * buttons, the bet controls, a result line, a strip of recent results and a history list, then
 * starts LoadAsync. LoadAsync reads the balance, bet limits and previous results from GET
 * /api/roulette. Each colour button calls PlayAsync, which posts the bet and colour and shows the
 * round's outcome from the reply's nested round object. The balance and limit fields are shared
 * with the bet row callbacks, and busy blocks overlapping spins.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

using static TelleMex.App.CasinoHub;

namespace TelleMex.App;

public sealed class RouletteGameView : CasinoGameBase
{
    /// <summary>
    /// These are fallback limits; the maximum defaults higher here (1000) than in the goal view.
    /// LoadAsync replaces all of them with the server config.
    /// </summary>
    int balance, bet = 50, minBet = 10, maxBet = 1000;
    bool busy;

    TextBlock balanceLbl = new(), resultLbl = new(), prevLbl = new();
    TextBox betTb = new();
    Button redBtn = new(), greyBtn = new(), greenBtn = new();
    StackPanel historyPanel = new();

    /// <summary>
    /// Static so every view instance shares the same three button brushes.
    /// </summary>
    static readonly Brush BrRouletteRed = new SolidColorBrush(Color.FromRgb(0xBC, 0x44, 0x44));
    static readonly Brush BrRouletteGrey = new SolidColorBrush(Color.FromRgb(0x55, 0x60, 0x70));
    static readonly Brush BrRouletteGreen = new SolidColorBrush(Color.FromRgb(0x2E, 0x8B, 0x57));

    public RouletteGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        betTb = BetInput(bet, minBet, maxBet);
        redBtn = BuildColorBtn("🔴 Czerwony ×2", BrRouletteRed);
        greyBtn = BuildColorBtn("⚫ Szary ×2", BrRouletteGrey);
        greenBtn = BuildColorBtn("🟢 Zielony ×14", BrRouletteGreen);

        resultLbl = new TextBlock
        {
            Text = "Postaw zakład na kolor",
            FontSize = 15, HorizontalAlignment = HorizontalAlignment.Center,
            Foreground = BrMuted, Margin = new Thickness(0, 10, 0, 10),
        };
        prevLbl = new TextBlock
        {
            Text = "— ostatnie wyniki —",
            FontSize = 11, HorizontalAlignment = HorizontalAlignment.Center, Foreground = BrMuted,
        };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new StackPanel();

        // Only text that parses as an int changes bet; anything else keeps the last accepted
        // value.
        betTb.TextChanged += (_, _) =>
        {
            if (int.TryParse(betTb.Text, out int v)) bet = ClampBet(v, minBet, maxBet);
        };
        redBtn.Click += async (_, _) => await PlayAsync("red");
        greyBtn.Click += async (_, _) => await PlayAsync("grey");
        greenBtn.Click += async (_, _) => await PlayAsync("green");

        // The callbacks read bet, balance and the limits when clicked, so they pick up what
        // LoadAsync stored. With bet 75, the half button passes 37 to ClampBet. With balance 2000
        // and maxBet 1000, the max button passes 1000.
        var betSection = BetRow(betTb, minBet, maxBet,
            () => { bet = ClampBet(bet / 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(bet * 2, minBet, maxBet); betTb.Text = bet.ToString(); },
            () => { bet = ClampBet(Math.Min(maxBet, balance), minBet, maxBet); betTb.Text = bet.ToString(); });

        // The buttons stack vertically; only the second and third get a top margin, so the first
        // sits flush with the bet row above.
        var btnSection = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        btnSection.Children.Add(redBtn);
        greyBtn.Margin = new Thickness(0, 8, 0, 0);
        btnSection.Children.Add(greyBtn);
        greenBtn.Margin = new Thickness(0, 8, 0, 0);
        btnSection.Children.Add(greenBtn);

        var balRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        balRow.Children.Add(Label("Saldo", 12));
        balanceLbl.Margin = new Thickness(8, 0, 0, 0);
        balRow.Children.Add(balanceLbl);

        var outer = new StackPanel { Margin = new Thickness(16) };
        outer.Children.Add(Heading("🎡 Ruletka"));
        outer.Children.Add(Card(new StackPanel { Children = { resultLbl, prevLbl } }));
        outer.Children.Add(Card(new StackPanel { Children = { betSection, balRow, btnSection } }));
        outer.Children.Add(Card(new StackPanel { Children = { Heading("Historia"), historyPanel } }));

        Content = Scroll(outer);
        _ = LoadAsync();
    }

    /// <summary>
    /// The buttons get no width, so they size to the stack panel and a fixed 42-unit height.
    /// </summary>
    Button BuildColorBtn(string text, Brush bg)
    {
        return new Button
        {
            Content = text,
            FontSize = 14, FontWeight = FontWeights.SemiBold,
            Foreground = Brushes.White,
            Background = bg,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(0, 10, 0, 10), Height = 42,
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalContentAlignment = HorizontalAlignment.Center,
        };
    }

    /// <summary>
    /// Any unrecognised or null colour maps to a white circle, which is also what an empty string
    /// from a null array entry becomes.
    /// </summary>
    string ColorEmoji(string? color) => color switch
    {
        "red" => "🔴", "grey" => "⚫", "green" => "🟢", _ => "⚪"
    };
    /// <summary>
    /// An unknown colour is shown as its raw string rather than a fallback label.
    /// </summary>
    string ColorLabel(string color) => color switch
    {
        "red" => "Czerwony", "grey" => "Szary", "green" => "Zielony", _ => color
    };

    async System.Threading.Tasks.Task LoadAsync()
    {
        try
        {
            var node = await Api.GetAsync("/api/roulette");
            if (node is null) return;
            balance = node["balance"]?.GetValue<int>() ?? 0;
            // Each config value falls back independently when its key is absent.
            minBet = node["config"]?["minBet"]?.GetValue<int>() ?? 10;
            maxBet = node["config"]?["maxBet"]?.GetValue<int>() ?? 1000;
            bet = node["config"]?["defaultBet"]?.GetValue<int>() ?? 50;
            Dispatcher.InvokeAsync(() =>
            {
                betTb.Text = bet.ToString();
                balanceLbl.Text = $"{balance:N0} TC";
                // The previous array is read inside the queued lambda from the captured node. Only
                // its first 12 entries become emojis, and when the key is missing the placeholder
                // text in prevLbl is kept.
                var prevArr = node["previous"]?.AsArray();
                if (prevArr is not null)
                {
                    var parts = new StringBuilder();
                    foreach (var p in prevArr.Take(12)) parts.Append(ColorEmoji(p?.GetValue<string>() ?? ""));
                    prevLbl.Text = parts.ToString();
                }
            });
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => { resultLbl.Text = $"Błąd: {ex.Message}"; resultLbl.Foreground = BrRed; });
        }
    }

    async System.Threading.Tasks.Task PlayAsync(string choice)
    {
        // Early return while a spin is pending; busy and the disabled buttons both guard against
        // double posts.
        if (busy) return;
        busy = true;
        SetEnabled(redBtn, false);
        SetEnabled(greyBtn, false);
        SetEnabled(greenBtn, false);
        resultLbl.Text = "Kręcę…";
        resultLbl.Foreground = BrMuted;

        try
        {
            // The posted bet comes from the text box as it reads now, passed through ParseBet and
            // then ClampBet with the current limits.
            bet = ClampBet(ParseBet(betTb), minBet, maxBet);
            var res = await Api.PostAsync("/api/roulette", new { bet, choice });
            var err = res?["error"];
            // A server error is shown as-is and skips the result display; finally still re-enables
            // the buttons.
            if (err is not null)
            {
                Dispatcher.InvokeAsync(() => { resultLbl.Text = err.GetValue<string>(); resultLbl.Foreground = BrRed; });
                return;
            }

            // Outcome fields sit under round while newBalance is top-level. A missing result is
            // shown as red, and a missing newBalance leaves the balance unchanged.
            string result = res?["round"]?["result"]?.GetValue<string>() ?? "red";
            bool won = res?["round"]?["won"]?.GetValue<bool>() ?? false;
            int winAmt = res?["round"]?["winAmount"]?.GetValue<int>() ?? 0;
            balance = res?["newBalance"]?.GetValue<int>() ?? balance;

            Dispatcher.InvokeAsync(() =>
            {
                resultLbl.Text = won ? $"🏆 {ColorEmoji(result)} {ColorLabel(result)} — WYGRANA +{winAmt} TC" : $"❌ {ColorEmoji(result)} {ColorLabel(result)} — PRZEGRANA";
                resultLbl.Foreground = won ? BrGreen : BrRed;
                balanceLbl.Text = $"{balance:N0} TC";
                // The history is capped at 15 entries, newest first. A loss shows the bet that was
                // sent, and the detail column is left empty.
                historyPanel.Children.Insert(0, HistoryItem(ColorEmoji(result) + " " + ColorLabel(result), won ? $"+{winAmt}" : $"-{bet}", won, ""));
                while (historyPanel.Children.Count > 15) historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
            });
        }
        catch (Exception ex)
        {
            Dispatcher.InvokeAsync(() => { resultLbl.Text = $"Błąd: {ex.Message}"; resultLbl.Foreground = BrRed; });
        }
        finally
        {
            // busy resets immediately, before the queued re-enable of the buttons runs.
            busy = false;
            Dispatcher.InvokeAsync(() =>
            {
                SetEnabled(redBtn, true);
                SetEnabled(greyBtn, true);
                SetEnabled(greenBtn, true);
            });
        }
    }
}
