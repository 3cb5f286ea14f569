/*
 * Shows a fortune wheel for the signed-in account. Build creates the two-column layout once.
 * RefreshAsync asks AuthService for the wheel status, and Apply pushes it into the tier text, spin
 * counter, button, wheel slices and prize list. A spin goes through SpinAsync, which calls the
 * server; AnimateTo then turns the wheel so the slice whose key matches the returned prize stops
 * under the fixed pointer. When the animation completes, it shows the win and re-applies the
 * status held by AuthService. The busy flag is shared by these steps so the button stays disabled
 * while a request or animation runs, and since every visible string comes from T, Rebuild
 * recreates the controls to switch language.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using Path = System.Windows.Shapes.Path;
using TelleMex.Core;

namespace TelleMex.App;

/// <summary>
/// Koło Fortuny — darmowe konto kręci raz dziennie, konto Premium trzy razy.
/// Stan jest per konto i żyje na serwerze; wygrane trafiają na konto jako
/// punkty sklepu.
/// </summary>
public sealed class WheelView : UserControl, IDisposable
{
    /// <summary>
    /// Brushes shared by every instance and reused by Apply, RefreshAsync and the spin result for
    /// tier, status and outcome text.
    /// </summary>
    private static readonly Brush Gold = new SolidColorBrush(Color.FromRgb(0xD8, 0xBD, 0x80));
    private static readonly Brush GoldBright = new SolidColorBrush(Color.FromRgb(0xF3, 0xD9, 0x8A));
    private static readonly Brush Ice = new SolidColorBrush(Color.FromRgb(0x91, 0xC9, 0xD2));
    private static readonly Brush Muted = new SolidColorBrush(Color.FromRgb(0x91, 0xAA, 0xB7));
    private static readonly Brush Good = new SolidColorBrush(Color.FromRgb(0x6F, 0xBF, 0x8F));
    private static readonly Brush Bad = new SolidColorBrush(Color.FromRgb(0xE0, 0x80, 0x6E));
    /// <summary>
    /// Slice fills, picked by slice index modulo the array length, so with 10 segments slices 8 and
    /// 9 reuse the first two colours.
    /// </summary>
    private static readonly Color[] SliceColors =
    {
        Color.FromRgb(0x2C, 0x36, 0x60), Color.FromRgb(0x1A, 0x21, 0x42),
        Color.FromRgb(0x3A, 0x2F, 0x63), Color.FromRgb(0x5A, 0x3A, 0x63),
        Color.FromRgb(0x1A, 0x21, 0x42), Color.FromRgb(0x7A, 0x3F, 0x52),
        Color.FromRgb(0x2C, 0x36, 0x60), Color.FromRgb(0xB8, 0x86, 0x3A)
    };

    private readonly AuthService auth;
    private readonly Func<string> language;
    /// <summary>
    /// Its token goes with both server calls, and Dispose cancels it.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Guards Build so the first Loaded or Preview creates the controls once; RefreshAsync does
    /// nothing until it is set.
    /// </summary>
    private bool built;
    /// <summary>
    /// True from the start of a spin until the server call fails or the animation completes;
    /// SpinAsync ignores clicks and Apply keeps the button disabled meanwhile.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Accumulated rotation in degrees, never reduced modulo 360, so each spin's target is computed
    /// from where the previous one ended.
    /// </summary>
    private double currentAngle;

    /// <summary>
    /// Placeholder controls keep these fields non-null; Build replaces each with the instance
    /// actually placed in the layout.
    /// </summary>
    private Canvas wheelCanvas = new();
    private RotateTransform wheelRotation = new();
    private TextBlock spinsText = new();
    private TextBlock tierText = new();
    private TextBlock resultText = new();
    private Button spinButton = new();
    private StackPanel prizeList = new();

    public WheelView(AuthService auth, Func<string> language)
    {
        this.auth = auth;
        this.language = language;
        // Loaded can fire again whenever the control re-enters the visual tree, so the layout is
        // built only the first time but the status is reloaded on every load.
        Loaded += async (_, _) =>
        {
            if (!built) { built = true; Build(); }
            await RefreshAsync();
        };
    }

    /// <summary>
    /// Only cancels the lifetime token passed to the server calls.
    /// </summary>
    public void Dispose() => lifetime.Cancel();

    /// <summary>
    /// Any language value other than "en" falls back to Polish.
    /// </summary>
    private string T(string pl, string en) => language() == "en" ? en : pl;

    private async void OnSpinClick(object sender, RoutedEventArgs e)
    {
        await SpinAsync();
    }

    /// <summary>Rebuilds the view, e.g. after a language switch, and reloads the state.</summary>
    public async void Rebuild()
    {
        // Build recreates every control with the current T language, then the status is reloaded
        // to fill the new controls.
        Build();
        await RefreshAsync();
    }

    /// <summary>
    /// FindResource throws when the key is not found in the resource lookup chain, so every style
    /// key used by Build must exist.
    /// </summary>
    private Style S(string key) => (Style)FindResource(key);

    // Deterministic preview: applies a known status without the network.
    public void Preview(WheelStatusInfo status)
    {
        // Same build guard as the Loaded handler, so a preview can be shown before or without any
        // load.
        if (!built) { built = true; Build(); }
        Apply(status);
        resultText.Text = T("Wybierz moment i zakręć kołem.", "Pick your moment and spin the wheel.");
    }

    private void Build()
    {
        var root = new Grid { Margin = new Thickness(30, 22, 30, 22) };
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var left = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(new TextBlock { Text = T("LAUNCHER DALSAVIK", "TELLEMEX"), Style = S("Eyebrow"), HorizontalAlignment = HorizontalAlignment.Center });
        left.Children.Add(new TextBlock { Text = T("Koło Fortuny", "Wheel of Fortune"), Style = S("SectionTitle"), FontSize = 22, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 14) });

        // The wheel: a clipped rotating face, a fixed gold pointer, a gold hub.
        var wheelHost = new Grid { Width = 300, Height = 300 };
        // Rotation origin at the centre, (150,150), matches the centre Polar uses for slices, so
        // the face turns around its hub.
        wheelCanvas = new Canvas { Width = 300, Height = 300, RenderTransformOrigin = new Point(0.5, 0.5) };
        wheelRotation = new RotateTransform(0);
        wheelCanvas.RenderTransform = wheelRotation;
        // The pointer and hub sit outside the rotating canvas and are added after it, so they draw
        // on top and stay still while the face turns; the pointer marks 0°, the top.
        var pointer = new Polygon
        {
            Points = new PointCollection(new[] { new Point(150, 4), new Point(136, 26), new Point(164, 26) }),
            Fill = GoldBright,
            Effect = new DropShadowEffect { BlurRadius = 4, ShadowDepth = 2, Opacity = 0.5 }
        };
        var hub = new Ellipse { Width = 46, Height = 46, Fill = Gold, Stroke = GoldBright, StrokeThickness = 2 };
        Canvas.SetLeft(hub, 127);
        Canvas.SetTop(hub, 127);
        wheelHost.Children.Add(wheelCanvas);
        wheelHost.Children.Add(hub);
        wheelHost.Children.Add(pointer);
        left.Children.Add(wheelHost);

        // Single action slot: spin while plays remain, a localized
        // "no spins left today" note afterwards.
        spinButton = new Button
        {
            Content = T("ZAKRĘĆ KOŁEM", "SPIN THE WHEEL"),
            Style = S("PrimaryButton"),
            FontSize = 14,
            Padding = new Thickness(26, 11, 26, 11),
            Margin = new Thickness(0, 16, 0, 0),
            IsEnabled = false
        };
        spinButton.Click += async (_, _) => await SpinAsync();
        left.Children.Add(spinButton);

        resultText = new TextBlock { FontSize = 12, Foreground = Muted, Margin = new Thickness(0, 10, 0, 0), TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxWidth = 300, MinHeight = 16 };
        left.Children.Add(resultText);

        var right = new StackPanel { Margin = new Thickness(26, 10, 0, 0) };
        right.Children.Add(new TextBlock { Text = T("TWOJE KONTO", "YOUR ACCOUNT"), Style = S("Eyebrow") });

        var tier = new DockPanel { Margin = new Thickness(0, 6, 0, 14) };
        tierText = new TextBlock { FontSize = 11, Foreground = Ice, FontWeight = FontWeights.SemiBold };
        DockPanel.SetDock(tierText, Dock.Right);
        tier.Children.Add(tierText);
        tier.Children.Add(new TextBlock { Text = T("Rodzaj konta", "Account type"), FontSize = 12, Foreground = Muted });
        right.Children.Add(tier);

        spinsText = new TextBlock { FontSize = 13, Foreground = new SolidColorBrush(Color.FromRgb(0xED, 0xE4, 0xD1)), Margin = new Thickness(0, 0, 0, 16) };
        right.Children.Add(spinsText);

        right.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(0x55, 0xD8, 0xBD, 0x80)), Margin = new Thickness(0, 0, 0, 14) });
        right.Children.Add(new TextBlock { Text = T("PULA NAGRÓD", "PRIZE POOL"), Style = S("Eyebrow") });
        prizeList = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
        right.Children.Add(prizeList);

        right.Children.Add(new Border { Height = 1, Background = new SolidColorBrush(Color.FromArgb(0x55, 0xD8, 0xBD, 0x80)), Margin = new Thickness(0, 14, 0, 10) });
        right.Children.Add(new TextBlock
        {
            Text = T("Darmowe konto kręci raz dziennie, konto Premium — trzy razy. Licznik resetuje się o 00:00 UTC. Nagrody trafiają na konto jako punkty sklepu.",
                "A free account spins once a day, a Premium account three times. The counter resets at 00:00 UTC. Prizes are credited to the account as shop points."),
            Style = S("Description"),
            FontSize = 12,
            LineHeight = 18
        });

        Grid.SetColumn(right, 1);
        root.Children.Add(left);
        root.Children.Add(right);

        // Bounded column + host scroll: never stretches with the window.
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new ChromeSurface
            {
                Style = S("PanelSurface"),
                Child = root,
                MaxWidth = 900,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
    }

    public async Task RefreshAsync()
    {
        // Before the first build the controls are placeholders, so a call then does nothing.
        if (!built) return;
        // The button stays disabled during the request; only Apply turns it back on.
        spinButton.IsEnabled = false;
        resultText.Foreground = Muted;
        resultText.Text = T("Wczytywanie…", "Loading…");
        // A false flag and a null status are both treated as failure.
        var (ok, error, status) = await auth.RefreshWheelAsync(lifetime.Token);
        if (!ok || status == null)
        {
            // Server error detail is shown as the API sent it.
            resultText.Foreground = Bad;
            // A non-empty server message is shown in both languages; only an empty one falls back
            // to the localized text.
            resultText.Text = T(error.Length > 0 ? error : "Nie można połączyć z serwerem.", error.Length > 0 ? error : "Cannot reach the server.");
            return;
        }
        Apply(status);
        resultText.Text = status.SpinsLeft > 0
            ? T("Wybierz moment i zakręć kołem.", "Pick your moment and spin the wheel.")
            : T("Wróć o 00:00 UTC po kolejne zakręcenia.", "Come back at 00:00 UTC for more spins.");
    }

    private void Apply(WheelStatusInfo status)
    {
        tierText.Text = status.IsPremium ? T("PREMIUM", "PREMIUM") : T("DARMOWE", "FREE");
        tierText.Foreground = status.IsPremium ? GoldBright : Muted;
        spinsText.Text = T("Zakręcenia dziś: ", "Spins today: ") + status.SpinsUsed + " / " + status.SpinsTotal;
        // Needs both no spin in flight and at least one spin left; with SpinsLeft 0 the button is
        // disabled and shows the no-spins label.
        spinButton.IsEnabled = !busy && status.SpinsLeft > 0;
        spinButton.Content = status.SpinsLeft > 0
            ? T("ZAKRĘĆ KOŁEM", "SPIN THE WHEEL")
            : T("BRAK ZAKRĘCEŃ NA DZIŚ", "NO SPINS LEFT TODAY");

        // Both clear and rebuild from the status segments, so repeated Apply calls never pile up
        // children.
        BuildWheelFaces(status);
        BuildPrizeList(status);
    }

    private void BuildWheelFaces(WheelStatusInfo status)
    {
        wheelCanvas.Children.Clear();
        var segments = status.Segments;
        // No segments leaves an empty face without a rim.
        if (segments.Count == 0) return;
        // Equal slices: 8 segments give 45° each, so slice 2 spans 90° to 135°.
        var arc = 360.0 / segments.Count;

        for (var i = 0; i < segments.Count; i++)
        {
            var start = i * arc;
            var end = start + arc;
            var sweep = end - start;

            // Slice: centre → edge → edge, a pie wedge through the three points.
            var figure = new PathFigure { StartPoint = new Point(150, 150), IsClosed = true };
            figure.Segments.Add(new LineSegment(Polar(150, 150, 148, start), true));
            // The large-arc flag is true only when a single slice must cover more than 180°; with
            // two or more slices each sweep is at most 180°.
            figure.Segments.Add(new ArcSegment(
                Polar(150, 150, 148, end),
                new Size(148, 148), 0,
                sweep > 180,
                SweepDirection.Clockwise,
                true));
            var geometry = new PathGeometry();
            geometry.Figures.Add(figure);
            var path = new Path
            {
                Data = geometry,
                Fill = new SolidColorBrush(SliceColors[i % SliceColors.Length]),
                Stroke = new SolidColorBrush(Color.FromRgb(0x0C, 0x12, 0x30)),
                StrokeThickness = 1
            };
            wheelCanvas.Children.Add(path);

            // Label on the slice's bisector, rotated along the slice.
            var angle = start + sweep / 2;
            // The label sits on the bisector partway between hub and edge; the -24 and -8 offsets
            // with the 48 px width centre its box on that point.
            var point = Polar(150, 150, 91.76, angle);
            var label = new TextBlock
            {
                Text = segments[i].Label,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Color.FromRgb(0xF3, 0xE9, 0xC9)),
                RenderTransform = new RotateTransform(angle)
            };
            Canvas.SetLeft(label, point.X - 24);
            Canvas.SetTop(label, point.Y - 8);
            label.Width = 48;
            label.TextAlignment = TextAlignment.Center;
            wheelCanvas.Children.Add(label);
        }

        // Added last so the gold rim draws over the slice edges.
        var rim = new Ellipse { Width = 300, Height = 300, Stroke = Gold, StrokeThickness = 4 };
        wheelCanvas.Children.Add(rim);
    }

    private void BuildPrizeList(WheelStatusInfo status)
    {
        prizeList.Children.Clear();
        // OrderByDescending is stable, so slices with equal Points keep the server order;
        // zero-point slices come last and read as empty slots.
        foreach (var segment in status.Segments.OrderByDescending(s => s.Points))
        {
            var row = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var amount = new TextBlock { Text = segment.Label, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xED, 0xE4, 0xD1)), FontWeight = FontWeights.SemiBold };
            DockPanel.SetDock(amount, Dock.Right);
            row.Children.Add(amount);
            row.Children.Add(new TextBlock { Text = segment.Points > 0 ? T("Punkty sklepu", "Shop points") : T("Puste pole", "Empty slot"), FontSize = 12, Foreground = Muted });
            prizeList.Children.Add(row);
        }
    }

    /// <summary>
    /// Centre (150,150) with r 148: angle 0 gives (150, 2), the top, and angle 90 gives (298, 150),
    /// the right edge.
    /// </summary>
    private static Point Polar(double cx, double cy, double r, double angleDeg)
    {
        // 0 degrees points up; angles run clockwise, matching the wheel canvas rotation.
        var radians = (angleDeg - 90) * Math.PI / 180.0;
        return new Point(cx + r * Math.Cos(radians), cy + r * Math.Sin(radians));
    }

    private async Task SpinAsync()
    {
        // A second click while a spin is running is dropped.
        if (busy) return;
        busy = true;
        spinButton.IsEnabled = false;
        resultText.Foreground = Muted;
        resultText.Text = T("Kręcimy…", "Spinning…");

        var (ok, error, result) = await auth.SpinWheelAsync(lifetime.Token);
        if (!ok || result == null)
        {
            busy = false;
            resultText.Foreground = Bad;
            // Server phrases are shown as the API sent them.
            resultText.Text = error;
            // After a failed spin, the last status held by AuthService, if any, is reapplied; busy
            // is already cleared, so the button can come back on.
            var current = auth.Wheel;
            if (current != null) Apply(current);
            return;
        }

        // busy stays true here; the animation's Completed handler clears it.
        AnimateTo(result, auth.Wheel);
    }

    private void AnimateTo(WheelSpinResult result, WheelStatusInfo? status)
    {
        var segments = status?.Segments ?? Array.Empty<WheelSegment>();
        // Index of the first segment whose Key equals PrizeKey; with no match or no segments it
        // falls back to 0.
        var index = Math.Max(0, segments.Select((segment, i) => segment.Key == result.PrizeKey ? i : -1).FirstOrDefault(i => i >= 0, 0));
        var arc = segments.Count > 0 ? 360.0 / segments.Count : 0;
        // Clockwise wheel: the prize slice's centre sits index * arc + arc / 2
        // past the top (0°). Turning by the rest of a full turn, plus 4-5 whole
        // turns in front, brings it under the pointer.
        var targetInSlice = index * arc + arc / 2;
        // Next(2) returns 0 or 1, so the wheel makes 4 or 5 extra whole turns.
        var spins = 4 + Random.Shared.Next(2);
        // Subtracting currentAngle % 360 returns to a whole turn, so the wheel always moves
        // forward. Example: 8 segments, index 2, targetInSlice 112.5; from 0 with 4 spins the
        // target is 1440 + 247.5 = 1687.5, turning that slice's centre to 360°, the top, and the
        // next spin starts from 1687.5 - 247.5 = 1440.
        var target = currentAngle - currentAngle % 360.0 + spins * 360 + (360 - targetInSlice);
        // Stored before the animation runs, so a later spin is computed from the end angle.
        currentAngle = target;

        // 3.4 s with cubic ease-out: a fast start that slows to a stop under the pointer.
        var spin = new DoubleAnimation(target, TimeSpan.FromMilliseconds(3400))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
        };
        spin.Completed += (_, _) =>
        {
            busy = false;
            // Wins of 100 points or more show in bright gold; smaller wins and empty results use
            // the green brush.
            resultText.Foreground = result.Points >= 100 ? GoldBright : Good;
            resultText.Text = result.Points > 0
                ? T($"Wygrywasz {result.Points} punktów sklepu!", $"You win {result.Points} shop points!")
                : T("Tym razem nic — wróć o 00:00 UTC.", "Nothing this time — come back at 00:00 UTC.");
            var current = auth.Wheel;
            if (current != null) Apply(current);
        };
        // BeginAnimation replaces any animation already running on the angle.
        wheelRotation.BeginAnimation(RotateTransform.AngleProperty, spin);
    }
}
