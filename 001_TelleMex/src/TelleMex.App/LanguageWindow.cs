/*
 * Shows a borderless, fixed-size language picker and exposes the chosen language code through
 * Selected. Each language button records its code and sets DialogResult to true, which ends a
 * ShowDialog call with true. The × button only closes the window, so the caller sees no true
 * result and Selected keeps its default.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class LanguageWindow : Window
{
    /// <summary>
    /// Stays "pl" unless a language button is clicked, so closing with × leaves this default in
    /// place.
    /// </summary>
    public string Selected { get; private set; } = "pl";
    public LanguageWindow()
    {
        Title = "Language / Jezyk"; Width = 470; Height = 230;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; ResizeMode = ResizeMode.NoResize;
        WindowStyle = WindowStyle.None; Background = Brushes.Transparent; AllowsTransparency = true;
        var panel=new StackPanel{Background=new SolidColorBrush(Color.FromRgb(10,28,40)),Margin=new Thickness(0)}; Content=panel;
        panel.Children.Add(new TextBlock{Text="Wybierz jezyk / Choose your language",Foreground=Brushes.Wheat,FontSize=20,Margin=new Thickness(24)});
        var row=new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Center}; panel.Children.Add(row);
        foreach(var pair in new[]{("pl","Polski"),("en","English")})
        {
            var button=new Button{Content=pair.Item2,Padding=new Thickness(32,16,32,16),Margin=new Thickness(8),BorderThickness=new Thickness(0)};
            // Each lambda captures its own loop pair, so "Polski" stores "pl" and "English" stores
            // "en".
            button.Click+= (_,_)=>{Selected=pair.Item1;DialogResult=true;};
            row.Children.Add(button);
        }
        var close=new Button{Content="×",HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(12),BorderThickness=new Thickness(0)};
        close.Click+= (_,_)=>Close();
        panel.Children.Add(close);
    }
}
