/*
 * Hosts the casino games behind a row of tab buttons. The Games table pairs each tab title with a
 * factory. Select builds a game's view through that factory on first use, caches it by index, and
 * puts it into the host, so switching tabs keeps each game's state. The selected tab is painted
 * gold. ClearSession empties the cache and the host, so the next Select builds fresh views, and
 * Dispose also disposes the API client that every view shares.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

/// <summary>
/// Kasyno Hub: dziesięć gier na monety konta, rozgrywanych na serwerze portalu.
/// Gracz przełącza gry zakładkami; każda gra powstaje przy pierwszym wyborze
/// i żyje do wylogowania (ClearSession).
/// </summary>
public sealed class CasinoHub : UserControl, IDisposable
{
    /// <summary>
    /// These palette brushes are also used by the CasinoGameBase element factories.
    /// </summary>
    public static readonly Brush BrMuted = new SolidColorBrush(Color.FromRgb(0x91, 0xAA, 0xB7));
    public static readonly Brush BrRed = new SolidColorBrush(Color.FromRgb(0xE0, 0x80, 0x6E));
    public static readonly Brush BrGold = new SolidColorBrush(Color.FromRgb(0xD8, 0xBD, 0x80));
    public static readonly Brush BrGreen = new SolidColorBrush(Color.FromRgb(0x6F, 0xBF, 0x8F));
    public static readonly Brush BrBorder = new SolidColorBrush(Color.FromRgb(0x2C, 0x36, 0x60));
    public static readonly Brush BrCard = new SolidColorBrush(Color.FromRgb(0x1A, 0x21, 0x42));
    public static readonly Brush BrInput = new SolidColorBrush(Color.FromRgb(0x12, 0x19, 0x38));
    public static readonly Brush BrNavy = new SolidColorBrush(Color.FromRgb(0x0C, 0x12, 0x30));

    /// <summary>
    /// The order here fixes each game's tab index. The views and tabs arrays are sized from this
    /// table and indexed the same way.
    /// </summary>
    private static readonly (string Title, Func<CasinoApiClient, CasinoGameBase> Create)[] Games =
    [
        ("🚀 Crash", api => new CrashGameView(api)),
        ("🎲 Kości", api => new DiceGameView(api)),
        ("🎡 Ruletka", api => new RouletteGameView(api)),
        ("🃏 Blackjack", api => new BlackjackGameView(api)),
        ("🎰 Sloty", api => new SlotsGameView(api)),
        ("📦 Skrzynki", api => new CasesGameView(api)),
        ("⚔️ Bitwy", api => new BattlesGameView(api)),
        ("⚽ Bramka", api => new GoalGameView(api)),
        ("🎁 Giveaways", api => new GiveawaysGameView(api)),
        ("💥 Annihilator", api => new AnnihilatorGameView(api)),
    ];

    private readonly CasinoApiClient api;
    private readonly CasinoGameBase?[] views = new CasinoGameBase?[Games.Length];
    private readonly Button[] tabs = new Button[Games.Length];
    private readonly ContentControl gameHost = new();
    private int selected;

    public CasinoHub(CasinoApiClient api)
    {
        this.api = api;
        Background = BrNavy;
        var tabRow = new WrapPanel { Margin = new Thickness(16, 12, 16, 0) };
        for (var i = 0; i < Games.Length; i++)
        {
            // A copy is needed because the for-loop variable is shared across iterations. Without
            // it, every click handler would see the final value (10) and index past the array.
            var index = i;
            tabs[i] = new Button
            {
                Content = Games[i].Title, FontSize = 13, FontWeight = FontWeights.SemiBold,
                Foreground = BrMuted, Background = BrInput, BorderBrush = BrBorder, BorderThickness = new Thickness(1),
                Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(0, 0, 6, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            tabs[i].Click += (_, _) => Select(index);
            tabRow.Children.Add(tabs[i]);
        }
        DockPanel.SetDock(tabRow, Dock.Top);
        // tabRow is docked on top, and gameHost, added last, fills the rest.
        Content = new DockPanel { Children = { tabRow, gameHost } };
    }

    /// <summary>Shows the hub with the last chosen game (the first one on the first visit).</summary>
    public Task OpenAsync(CancellationToken ct)
    {
        // A cancelled token leaves the hub as it is. Either way the returned task is already
        // complete.
        if (!ct.IsCancellationRequested) Select(selected);
        return Task.CompletedTask;
    }

    private void Select(int index)
    {
        selected = index;
        // A view is created only the first time its tab is chosen. Later selections reuse the same
        // instance.
        views[index] ??= Games[index].Create(api);
        gameHost.Content = views[index];
        for (var i = 0; i < tabs.Length; i++)
        {
            tabs[i].Background = i == index ? BrGold : BrInput;
            tabs[i].Foreground = i == index ? BrNavy : BrMuted;
        }
    }

    /// <summary>Drops the games of the signed-out account; the next visit loads them anew.</summary>
    public void ClearSession()
    {
        gameHost.Content = null;
        // The cached views are set to null and dropped. Resetting selected to 0 makes the next
        // OpenAsync show the first game.
        Array.Clear(views);
        selected = 0;
    }

    public void Dispose()
    {
        ClearSession();
        // The API client is passed in but disposed here, and the hub's views all use it.
        api.Dispose();
    }
}
