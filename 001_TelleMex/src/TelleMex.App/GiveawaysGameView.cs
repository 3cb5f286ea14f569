/*
 * Lists giveaways from the server and lets the player sign up for them. BuildUi lays out a balance
 * and result area, the giveaway list and a history card, then starts LoadAsync without awaiting
 * it. LoadAsync fills the list with one row per giveaway, and each row's button calls EnterAsync
 * with that giveaway's id. EnterAsync posts the entry and reports the outcome in resultLbl and in
 * the history. The busy flag lets only one entry request run at a time.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class GiveawaysGameView : CasinoGameBase
{
    /// <summary>
    /// balance is only displayed; busy blocks overlapping sign-up requests.
    /// </summary>
    int balance = 0; bool busy = false;
    TextBlock balanceLbl = new(), resultLbl = new();
    StackPanel giveawaysPanel = new(), historyPanel = new();

    public GiveawaysGameView(CasinoApiClient api) : base(api) { }

    protected override void BuildUi()
    {
        giveawaysPanel = new StackPanel();
        resultLbl = new TextBlock { FontSize=14, HorizontalAlignment=System.Windows.HorizontalAlignment.Center, Foreground=CasinoHub.BrMuted, Margin=new Thickness(0,6,0,0) };
        balanceLbl = new TextBlock { FontSize=13, Foreground=CasinoHub.BrGold, FontWeight=FontWeights.SemiBold };
        historyPanel = new StackPanel();

        var balanceRow = new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal, Margin=new Thickness(0,0,0,10) };
        balanceRow.Children.Add(Label("Saldo", 12));
        balanceLbl.Margin = new Thickness(8,0,0,0);
        balanceRow.Children.Add(balanceLbl);

        Content = Scroll(new StackPanel { Margin=new Thickness(16), Children={
            Heading("🎁 Giveaways"),
            Card(new StackPanel { Children={ balanceRow, resultLbl } }, null),
            Card(giveawaysPanel, null),
            Card(new StackPanel { Children={ Heading("Historia"), historyPanel } }, null) } });
        _ = LoadAsync();
    }

    async Task LoadAsync() {
        try {
            // If the first path returns null, a second request goes to the other path.
            var d = await Api.GetAsync("/api/casino/giveaways") ?? await Api.GetAsync("/api/giveaways");
            balance = (d as JsonObject)?["balance"]?.GetValue<int>()??0;
            // Accepts either an object with balance and giveaways fields or a bare array; with a
            // bare array the balance falls back to 0.
            var arr = (d as JsonObject)?["giveaways"]?.AsArray() ?? d as JsonArray;
            // If no array is found, the method returns before the Dispatcher call, so neither the
            // balance label nor the list is updated.
            if (arr==null) return;
            _ = Dispatcher.InvokeAsync(() => {
                balanceLbl.Text=$"{balance:N0} TC";
                giveawaysPanel.Children.Clear();
                // any turns true on the first item, so an empty array shows the placeholder text
                // instead of a blank card.
                bool any=false;
                foreach (var item in arr) {
                    any=true;
                    // Missing fields get defaults: id 0, a name built from the id, prize 0 and an
                    // empty end time, which drops the "Do:" part from the info line.
                    int id     = item?["id"]?.GetValue<int>()??0;
                    string name= item?["name"]?.GetValue<string>()??$"Giveaway #{id}";
                    int prize  = item?["prize"]?.GetValue<int>()??0;
                    string ends= item?["endsAt"]?.GetValue<string>()??"";
                    bool entered = item?["entered"]?.GetValue<bool>()??false;
                    giveawaysPanel.Children.Add(BuildGiveawayRow(id,name,prize,ends,entered));
                }
                if (!any) giveawaysPanel.Children.Add(new TextBlock { Text="Brak aktywnych giveawayów.", Foreground=CasinoHub.BrMuted, Margin=new Thickness(0,8,0,0) });
            });
        } catch (Exception ex) { _ = Dispatcher.InvokeAsync(()=>{resultLbl.Text="Błąd: "+ex.Message;resultLbl.Foreground=CasinoHub.BrRed;}); }
    }

    Border BuildGiveawayRow(int id, string name, int prize, string endsAt, bool entered) {
        var nameTb = new TextBlock { Text="🎁 "+name, FontSize=14, FontWeight=FontWeights.SemiBold, Foreground=Brushes.White };
        var infoTb = new TextBlock { Text=$"Nagroda: {prize} TC{(endsAt.Length>0?"  |  Do: "+endsAt:"")}", FontSize=12, Foreground=CasinoHub.BrMuted };
        // A giveaway already entered gets a green, disabled, dimmed button; the others stay
        // clickable.
        var enterBtn = SmallBtn(entered?"✔ Zapisany":"Zapisz się");
        enterBtn.Background = entered ? new SolidColorBrush(Color.FromRgb(46,139,87)) : new SolidColorBrush(Color.FromRgb(26,80,154));
        enterBtn.IsEnabled = !entered; enterBtn.Opacity = entered?0.6:1.0;
        enterBtn.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        // The lambda captures this row's id, so each button enters its own giveaway.
        enterBtn.Click += async (_,_) => await EnterAsync(id);
        var leftPanel = new StackPanel { Margin=new Thickness(0,0,8,0), Children={ nameTb, infoTb } };
        // The star column takes the free width and the Auto column fits the button, which keeps it
        // at the right edge.
        var grid = new Grid(); grid.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width=GridLength.Auto });
        System.Windows.Controls.Grid.SetColumn(leftPanel,0); System.Windows.Controls.Grid.SetColumn(enterBtn,1);
        grid.Children.Add(leftPanel); grid.Children.Add(enterBtn);
        return new Border { Background=CasinoHub.BrCard, CornerRadius=new CornerRadius(8), BorderBrush=CasinoHub.BrBorder, BorderThickness=new Thickness(1),
            Padding=new Thickness(14,10,14,10), Margin=new Thickness(0,0,0,8), Child=grid };
    }

    async Task EnterAsync(int giveawayId) {
        // Clicks during a pending request are dropped, not queued; the buttons themselves stay
        // enabled.
        if (busy) return;
        busy=true; resultLbl.Text="Zapisuję…"; resultLbl.Foreground=CasinoHub.BrMuted;
        try {
            // The body is an empty object; the giveaway is identified only by the id in the path.
            var resp = await Api.PostAsync($"/api/casino/giveaways/{giveawayId}/enter", new {});
            var err = resp?["error"]; if (err!=null) { _ = Dispatcher.InvokeAsync(()=>{resultLbl.Text=err.GetValue<string>();resultLbl.Foreground=CasinoHub.BrRed;}); return; }
            _ = Dispatcher.InvokeAsync(() => {
                resultLbl.Text="✔ Zapisano! Powodzenia!"; resultLbl.Foreground=CasinoHub.BrGreen;
                // Only entries that succeed in this view are recorded, newest first, and the loop
                // below keeps at most 15.
                historyPanel.Children.Insert(0, HistoryItem($"Giveaway #{giveawayId}","Zapisany",true,""));
                while(historyPanel.Children.Count>15) historyPanel.Children.RemoveAt(historyPanel.Children.Count-1);
            });
        } catch (Exception ex) { _ = Dispatcher.InvokeAsync(()=>{resultLbl.Text="Błąd: "+ex.Message;resultLbl.Foreground=CasinoHub.BrRed;}); }
        finally { busy=false; }
    }
}
