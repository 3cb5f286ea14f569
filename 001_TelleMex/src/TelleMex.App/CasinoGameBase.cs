/*
 * Shared base for the casino game views. It holds the API client and offers factories for WPF
 * elements styled in the CasinoHub palette. BuildUi runs on the first Loaded event only, so a view
 * that the hub swaps out of its host and back in keeps the controls it built. The bet helpers work
 * together: BetInput shows a clamped starting value, BetRow wires the ½, 2× and Max buttons to
 * actions the game supplies, and ParseBet reads the text back as an int.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelleMex.App;

/// <summary>
/// Wspólna podstawa gier Kasyno Hub: klient API i elementy interfejsu, z których
/// każda gra składa swój widok. Widok buduje się przy pierwszym wyświetleniu.
/// </summary>
public abstract class CasinoGameBase : UserControl
{
    /// <summary>
    /// Loaded fires again each time the view is put back into the visual tree. This flag keeps
    /// BuildUi from running twice.
    /// </summary>
    private bool built;

    protected CasinoGameBase(CasinoApiClient api)
    {
        Api = api;
        // Building on Loaded rather than in this constructor means the subclass constructor has
        // finished before BuildUi runs.
        Loaded += (_, _) =>
        {
            if (built) return;
            built = true;
            BuildUi();
        };
    }

    protected CasinoApiClient Api { get; }

    protected abstract void BuildUi();

    /// <summary>
    /// Only the initial text is clamped. For example, value 5000 with min 10 and max 1000 shows
    /// "1000". Whatever the user types later is not range-checked here.
    /// </summary>
    protected TextBox BetInput(int value, int min, int max) => new()
    {
        Text = ClampBet(value, min, max).ToString(), FontSize = 15, FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White, Background = Brushes.Transparent, CaretBrush = Brushes.White,
        BorderThickness = new Thickness(0), VerticalAlignment = VerticalAlignment.Center,
        MinWidth = 80, Margin = new Thickness(8, 0, 0, 0)
    };

    /// <summary>
    /// The buttons only invoke the supplied actions and never touch input themselves. min and max
    /// appear only in the tooltip. The label is docked left and the buttons right, and the input is
    /// added last, so it fills the remaining width.
    /// </summary>
    protected Border BetRow(TextBox input, int min, int max, Action half, Action dbl, Action all)
    {
        var halfBtn = SmallBtn("½");
        var dblBtn = SmallBtn("2×");
        var maxBtn = SmallBtn("Max");
        halfBtn.Click += (_, _) => half();
        dblBtn.Click += (_, _) => dbl();
        maxBtn.Click += (_, _) => all();
        dblBtn.Margin = maxBtn.Margin = new Thickness(6, 0, 0, 0);

        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { halfBtn, dblBtn, maxBtn } };
        DockPanel.SetDock(buttons, Dock.Right);
        var label = Label("💰 Zakład:", 13);
        DockPanel.SetDock(label, Dock.Left);
        return new Border
        {
            Background = CasinoHub.BrInput, CornerRadius = new CornerRadius(8),
            BorderBrush = CasinoHub.BrBorder, BorderThickness = new Thickness(1),
            Padding = new Thickness(10, 6, 10, 6), Margin = new Thickness(0, 0, 0, 10),
            ToolTip = $"Zakład: {min}–{max} TC",
            Child = new DockPanel { Children = { label, buttons, input } }
        };
    }

    protected Button ActionBtn(string text, Brush background) => new()
    {
        Content = text, FontSize = 14, FontWeight = FontWeights.SemiBold,
        Foreground = Brushes.White, Background = background,
        BorderThickness = new Thickness(0), Padding = new Thickness(16, 10, 16, 10), Height = 42,
        Cursor = Cursors.Hand, HorizontalContentAlignment = HorizontalAlignment.Center
    };

    protected Button SmallBtn(string text) => new()
    {
        Content = text, FontSize = 12, FontWeight = FontWeights.SemiBold,
        Foreground = CasinoHub.BrMuted, Background = CasinoHub.BrInput,
        BorderBrush = CasinoHub.BrBorder, BorderThickness = new Thickness(1),
        Padding = new Thickness(10, 4, 10, 4), Cursor = Cursors.Hand
    };

    /// <summary>
    /// If min is larger than max, min wins. For example, min 10, max 5 and value 7 give Min(5, 7) =
    /// 5, then Max(10, 5) = 10.
    /// </summary>
    protected static int ClampBet(int value, int min, int max) => Math.Max(min, Math.Min(max, value));

    /// <summary>
    /// Empty or non-numeric text gives 0. A negative number passes through unchanged, because
    /// nothing is clamped here.
    /// </summary>
    protected static int ParseBet(TextBox input) => int.TryParse(input.Text.Trim(), out var v) ? v : 0;

    protected TextBlock Label(string text, double size) => new()
    {
        Text = text, FontSize = size, Foreground = CasinoHub.BrMuted, VerticalAlignment = VerticalAlignment.Center
    };

    protected TextBlock Heading(string text) => new()
    {
        Text = text, FontSize = 18, FontWeight = FontWeights.Bold, Foreground = Brushes.White,
        Margin = new Thickness(0, 0, 0, 10)
    };

    protected Border Card(UIElement content, Thickness? margin = null) => new()
    {
        Background = CasinoHub.BrCard, BorderBrush = CasinoHub.BrBorder, BorderThickness = new Thickness(1),
        CornerRadius = new CornerRadius(10), Padding = new Thickness(14),
        Margin = margin ?? new Thickness(0, 0, 0, 10), Child = content
    };

    protected Border Separator() => new() { Height = 1, Background = CasinoHub.BrBorder, Margin = new Thickness(0, 8, 0, 8) };

    protected ScrollViewer Scroll(UIElement content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = content
    };

    /// <summary>
    /// A disabled button is also drawn at half opacity, so the state is visible under the custom
    /// background.
    /// </summary>
    protected static void SetEnabled(Button b, bool on)
    {
        b.IsEnabled = on;
        b.Opacity = on ? 1.0 : 0.5;
    }

    /// <summary>
    /// One row of a game's history. The amount is green for a win and red for a loss, and the
    /// detail line is added only when it is non-empty.
    /// </summary>
    protected Border HistoryItem(string title, string amount, bool won, string detail = "")
    {
        var left = new StackPanel { Children = { new TextBlock { Text = title, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = Brushes.White } } };
        if (detail.Length > 0) left.Children.Add(new TextBlock { Text = detail, FontSize = 11, Foreground = CasinoHub.BrMuted });
        var amountTb = new TextBlock
        {
            Text = amount, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = won ? CasinoHub.BrGreen : CasinoHub.BrRed, VerticalAlignment = VerticalAlignment.Center
        };
        // The amount is docked right and added first, so the left stack fills whatever width
        // remains.
        DockPanel.SetDock(amountTb, Dock.Right);
        return new Border
        {
            BorderBrush = CasinoHub.BrBorder, BorderThickness = new Thickness(0, 0, 0, 1),
            Padding = new Thickness(0, 6, 0, 6), Child = new DockPanel { Children = { amountTb, left } }
        };
    }
}
