/*
 * Lists open battles from /api/battles and lets the player join one. LoadAsync reads the balance
 * and the battle array, then builds one row per battle with BuildBattleRow. Each row's button
 * calls JoinAsync with that battle's id. JoinAsync posts the join, then updates the result label,
 * the balance and a history list capped at 15 entries. A busy flag shared by all rows allows one
 * join request at a time, and UI changes are posted through the Dispatcher.
 */
using System;
using System.Media;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class BattlesGameView : CasinoGameBase
{
    private int balance;
    /// <summary>
    /// Shared by every row's button, so a click on any row during a join is ignored.
    /// </summary>
    private bool busy;

    private TextBlock balanceLbl = new();
    private TextBlock resultLbl = new();
    private StackPanel battlesPanel = new();
    private StackPanel historyPanel = new();

    public BattlesGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        battlesPanel = new StackPanel();
        resultLbl = new TextBlock { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Center, Foreground = CasinoHub.BrMuted, Margin = new Thickness(0, 6, 0, 0) };
        balanceLbl = new TextBlock { FontSize = 13, Foreground = CasinoHub.BrGold, FontWeight = FontWeights.SemiBold };
        historyPanel = new StackPanel();

        var balRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 10) };
        balRow.Children.Add(Label("Saldo", size: 12));
        balanceLbl.Margin = new Thickness(8, 0, 0, 0);
        balRow.Children.Add(balanceLbl);

        var root = new StackPanel { Margin = new Thickness(16) };
        root.Children.Add(Heading("⚔️ Bitwy skrzynek"));
        root.Children.Add(Card(new StackPanel { Children = { balRow, resultLbl } }));
        root.Children.Add(Card(battlesPanel));
        root.Children.Add(Card(new StackPanel { Children = { Heading("Historia"), historyPanel } }));

        Content = Scroll(root);
        // Not awaited; errors from loading are shown in resultLbl.
        LoadAsync();
    }

    private async Task LoadAsync()
    {
        try
        {
            var data = await Api.GetAsync("/api/battles");
            // The response may be an object with balance and battles keys or a bare array; for a
            // bare array the balance falls back to 0.
            balance = (int?)(data as JsonObject)?["balance"] ?? 0;
            // The battles key is tried first, then the response itself as an array; if neither
            // applies the method returns.
            var arr = (data as JsonObject)?["battles"]?.AsArray() ?? data as JsonArray;
            // Returning here leaves the panel and balance label untouched, with no empty-list
            // message.
            if (arr is null) return;

            _ = Dispatcher.InvokeAsync(() =>
            {
                balanceLbl.Text = $"{balance:N0} TC";
                battlesPanel.Children.Clear();
                // Records whether the array had any entry, so an empty array shows the placeholder
                // text instead of a blank card.
                bool any = false;
                foreach (var b in arr)
                {
                    any = true;
                    // Missing fields get defaults: id 0, a name built from the id, cost 0, and 1
                    // of 2 players.
                    int id = (int?)b?["id"] ?? 0;
                    string name = (string?)b?["name"] ?? $"Battle #{id}";
                    int cost = (int?)b?["cost"] ?? 0;
                    int cur = (int?)b?["currentPlayers"] ?? 1;
                    int max = (int?)b?["maxPlayers"] ?? 2;
                    battlesPanel.Children.Add(BuildBattleRow(id, name, cost, cur, max));
                }
                if (!any)
                    battlesPanel.Children.Add(new TextBlock { Text = "Brak aktywnych bitew.", Foreground = CasinoHub.BrMuted, Margin = new Thickness(0, 8, 0, 0) });
            });
        }
        catch (Exception ex)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                resultLbl.Text = "Błąd: " + ex.Message;
                resultLbl.Foreground = CasinoHub.BrRed;
            });
        }
    }

    /// <summary>
    /// Builds one row: the info text sits in a star column that takes the spare width, and the join
    /// button in an auto column sized to its content.
    /// </summary>
    private Border BuildBattleRow(int id, string name, int cost, int cur, int max)
    {
        var joinBtn = SmallBtn("Dołącz");
        joinBtn.Background = new SolidColorBrush(System.Windows.Media.Color.FromRgb(26, 80, 154));
        joinBtn.VerticalAlignment = VerticalAlignment.Center;
        // The lambda captures this row's id, so each button joins its own battle.
        joinBtn.Click += async (_, _) => await JoinAsync(id);

        var infoBlock = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        infoBlock.Children.Add(new TextBlock { Text = "⚔️ " + name, FontSize = 14, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White });
        infoBlock.Children.Add(new TextBlock { Text = $"{cost} TC · {cur}/{max} graczy", FontSize = 12, Foreground = CasinoHub.BrMuted });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(infoBlock, 0);
        Grid.SetColumn(joinBtn, 1);
        grid.Children.Add(infoBlock);
        grid.Children.Add(joinBtn);

        return new Border
        {
            Background = CasinoHub.BrCard,
            CornerRadius = new CornerRadius(8),
            BorderBrush = CasinoHub.BrBorder,
            BorderThickness = new Thickness(1),
            Padding = new Thickness(14, 10, 14, 10),
            Margin = new Thickness(0, 0, 0, 8),
            Child = grid
        };
    }

    private async Task JoinAsync(int battleId)
    {
        if (busy) return;
        busy = true;
        // The status is set on the calling thread before the request, unlike the later updates,
        // which are posted through the Dispatcher.
        resultLbl.Text = "Dołączam…";
        resultLbl.Foreground = CasinoHub.BrMuted;
        try
        {
            var r = await Api.PostAsync("/api/battles", new { battleId, action = "join" });
            if (r?["error"] != null)
            {
                _ = Dispatcher.InvokeAsync(() =>
                {
                    resultLbl.Text = r["error"]!.GetValue<string>();
                    resultLbl.Foreground = CasinoHub.BrRed;
                });
                // An error leaves the balance and history unchanged.
                return;
            }
            bool won = r?["won"]?.GetValue<bool>() ?? false;
            int winAmt = r?["winAmount"]?.GetValue<int>() ?? 0;
            // Keeps the previous balance when newBalance is absent.
            balance = r?["newBalance"]?.GetValue<int>() ?? balance;

            _ = Dispatcher.InvokeAsync(() =>
            {
                resultLbl.Text = won ? $"🏆 WYGRANA bitwę! +{winAmt} TC" : $"❌ Przegrana bitwa.";
                resultLbl.Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed;
                balanceLbl.Text = $"{balance:N0} TC";
                // Newest entry first; a loss records only a dash in place of an amount.
                historyPanel.Children.Insert(0, HistoryItem($"Bitwa #{battleId}", won ? $"+{winAmt}" : "−", won));
                while (historyPanel.Children.Count > 15) historyPanel.Children.RemoveAt(historyPanel.Children.Count - 1);
            });
        }
        catch (Exception ex)
        {
            _ = Dispatcher.InvokeAsync(() =>
            {
                resultLbl.Text = "Błąd: " + ex.Message;
                resultLbl.Foreground = CasinoHub.BrRed;
            });
        }
        finally
        {
            // Cleared in finally so a failed request does not block later joins.
            busy = false;
        }
    }
}
