/*
 * Builds a WPF user control that previews a streaming hub with hard-coded sample channels, a
 * platform filter and a player area that plays nothing. The whole visual tree is rebuilt by Build,
 * which runs from the constructor, from StartAsync after the language changes, and whenever a
 * filter button is clicked. The language and filter fields persist across rebuilds. The channel
 * panel and the title and description text blocks are recreated on every rebuild. Every
 * user-visible string goes through T, so a rebuild is what switches the interface language.
 */
using System.Windows;
using System.Windows.Controls;

namespace TelleMex.App;

public sealed class StreamHub : UserControl, IDisposable
{
    private bool disposed;
    private StackPanel channels = new();
    private TextBlock title = new(); private TextBlock description = new();
    /// <summary>
    /// Defaults are Polish and no filtering. The filter must equal one of the button options or a
    /// channel platform exactly, because matching is by plain string comparison.
    /// </summary>
    private string language = "pl"; private string filter = "All";
    public StreamHub() => Build();

    /// <summary>
    /// Only the exact value "en" selects English. Any other locale, including "en-US" or null,
    /// falls back to Polish.
    /// </summary>
    private string T(string pl,string en) => language=="en"?en:pl;

    public Task StartAsync(string locale)
    {
        // Once Dispose has run, StartAsync neither stores the locale nor rebuilds, but it still
        // returns a completed task.
        if (!disposed)
        {
            language = locale;
            Build();
        }
        return Task.CompletedTask;
    }
    public void Stop() { }
    /// <summary>
    /// Disposal only sets the flag checked by StartAsync. Filter clicks still rebuild afterwards.
    /// </summary>
    public void Dispose() => disposed = true;

    /// <summary>
    /// A null color falls back to Gold, and every text wraps with a 12-unit bottom margin.
    /// </summary>
    private static TextBlock Text(string value,double size, System.Windows.Media.Brush? color=null) => new()
    { Text=value, FontSize=size, Foreground=color??Gold, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,0,0,12) };

    private static Border Frame(UIElement child) => new()
    {
        Child=child,
        BorderBrush=Gold,
        BorderThickness=new Thickness(1),
        Background=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235,7,20,30)),
        Padding=new Thickness(20),
        CornerRadius=new CornerRadius(4)
    };

    /// <summary>
    /// Replaces Content wholesale, so any state held only in the old controls is dropped, including
    /// the selected channel text.
    /// </summary>
    private void Build()
    {
        channels = new();
        title = new TextBlock(); description = new TextBlock();

        var root = new Grid();
        // The auto-height heading row sits above a content row that takes the remaining height.
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition());

        var heading = new StackPanel();
        heading.Children.Add(Text("◆  DALSAVIK TV",28,Ice));
        heading.Children.Add(Text(T("PODGLĄD KONCEPCJI • Przykładowe kanały i statystyki", "CONCEPT PREVIEW • Sample channels and statistics"),12,null));
        root.Children.Add(heading);

        var content = new Grid();
        // The 2:1 star ratio gives the player two thirds of the width and the channel sidebar one
        // third.
        content.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(2,GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(1,GridUnitType.Star) });
        Grid.SetRow(content,1);
        root.Children.Add(content);

        // Stream placeholder
        var player = new Grid();
        player.RowDefinitions.Add(new RowDefinition());
        // The placeholder fills the stretching top row, and the title and description block takes
        // only the height it needs below it.
        player.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var placeholder = new StackPanel { VerticalAlignment=VerticalAlignment.Center, HorizontalAlignment=HorizontalAlignment.Center, MaxWidth=450 };
        placeholder.Children.Add(Text("▷",76,Ice));
        placeholder.Children.Add(Text(T("Miejsce na transmisję","Stream player"),25,null));
        placeholder.Children.Add(Text(T("Wybierz kanał po prawej. Ten podgląd nie odtwarza transmisji na żywo.","Choose a channel on the right. This preview does not play live streams."),15,null));
        player.Children.Add(placeholder);
        var meta = new StackPanel();
        title.FontSize = 20; title.Foreground = Gold; title.TextWrapping = TextWrapping.Wrap;
        description.Foreground = Ice; description.TextWrapping = TextWrapping.Wrap; description.Margin=new Thickness(0,10,0,0);
        meta.Children.Add(title); meta.Children.Add(description); meta.Children.Add(Text("◀  ))  )))",24,Ice));
        Grid.SetRow(meta,1);
        player.Children.Add(meta);
        var leftFrame = Frame(player);
        leftFrame.Margin=new Thickness(0,0,18,0);
        content.Children.Add(leftFrame);

        // Channel browser
        var right = new DockPanel();
        var buttons = new WrapPanel { Margin=new Thickness(0,0,0,16) };
        foreach (var option in new[]{"All","Kick","Twitch"})
        {
            var button = new Button {
                Content = option=="All"?T("Wszyscy","All"):option,
                Padding=new Thickness(12,8,12,8), Margin=new Thickness(0,0,6,6),
                Background = option==filter ? Ice : System.Windows.Media.Brushes.Transparent,
                Foreground = option==filter ? System.Windows.Media.Brushes.Black : Gold
            };
            // Each lambda captures its own option, because foreach gives a fresh variable per
            // iteration. Clicking "Twitch" sets the filter and rebuilds, so the highlight and the
            // channel list both change.
            button.Click += (_,_) => { filter=option; Build(); };
            buttons.Children.Add(button);
        }
        DockPanel.SetDock(buttons,Dock.Top);
        right.Children.Add(buttons);
        channels.Children.Clear();
        right.Children.Add(new ScrollViewer{Content=channels,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});
        var sidebar=Frame(right); Grid.SetColumn(sidebar,1);
        content.Children.Add(sidebar);

        // Viewer counts are stored as display strings, not numbers.
        var sample=new[]{(Name:"Dalsavik Knight",Platform:"Kick",Viewers:"128"),(Name:"Crystal Mage",Platform:"Twitch",Viewers:"86"),(Name:"Evo Adventures",Platform:"Kick",Viewers:"42")};
        foreach(var channel in sample)
        {
            // With filter "Kick", Dalsavik Knight and Evo Adventures are shown and Crystal Mage is
            // skipped. "All" shows all three.
            if(filter!="All" && filter!=channel.Platform) continue;
            var info=new StackPanel();
            info.Children.Add(Text(channel.Name,18));
            info.Children.Add(Text(channel.Platform+" • LIVE (DEMO) • "+channel.Viewers,12,Ice));
            var button=new Button{Content=info,HorizontalContentAlignment=HorizontalAlignment.Stretch,Background=System.Windows.Media.Brushes.Transparent,BorderBrush=Gold,Padding=new Thickness(12),Margin=new Thickness(0,0,0,12)};
            // The handler reads the title and description fields when clicked and calls T at that
            // moment, so it writes into whichever blocks the latest Build created, in the language
            // current at that time.
            button.Click+=(_,_)=>{title.Text=channel.Name; description.Text=T("Przykładowa transmisja • ","Sample stream • ")+channel.Platform;};
            channels.Children.Add(button);
        }
        // Runs after the list is built, so every rebuild, including a filter click, resets the
        // player text to these defaults.
        title.Text=T("Wieczorny hunt w Ralrorix","Evening hunt in Dalsavik");
        description.Text=T("Dane demonstracyjne — integracja kanałów nie jest skonfigurowana.","Demo data — channel integration is not configured.");
        Content=root;
    }

    /// <summary>
    /// Static brushes are initialised before any instance exists, so Build and Text can use them
    /// even though they are declared last.
    /// </summary>
    private static readonly System.Windows.Media.Brush Gold = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(205,174,105));
    private static readonly System.Windows.Media.Brush Ice = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(117,208,235));
}
