/*
 * Animates a field of rising spark images over the element's bounds without taking mouse input.
 * Particles live in a per-instance array in 0–1 coordinates. Seed fills the array, Tick moves the
 * particles on each CompositionTarget.Rendering frame and asks for a redraw, and OnRender scales
 * them to the actual size. Toggle owns the Rendering subscription, and its hooked flag also gates
 * drawing.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelleMex.App.Starter;

/// <summary>
/// Drifting ember particle field - sparks rising from the vents.
/// Drawn in one DrawingContext with two shared frozen images.
/// </summary>
public sealed class EmberField : FrameworkElement
{
    /// <summary>
    /// Any change to Count reseeds the whole array, so existing particles lose their positions.
    /// </summary>
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.Register(nameof(Count), typeof(int), typeof(EmberField), new PropertyMetadata(42,
            (d, _) => ((EmberField)d).Seed()));

    public static readonly DependencyProperty IsRunningProperty =
        DependencyProperty.Register(nameof(IsRunning), typeof(bool), typeof(EmberField), new PropertyMetadata(true,
            (d, e) => ((EmberField)d).Toggle((bool)e.NewValue)));

    /// <summary>
    /// Both bitmaps are static and frozen, so every instance shares them and they are usable from
    /// any thread.
    /// </summary>
    private static readonly ImageSource Ember = Load("/Assets/Starter/fx/ember@2x.png");
    private static readonly ImageSource Blue = Load("/Assets/Starter/fx/spark_blue@2x.png");
    private static ImageSource Load(string uri)
    {
        var img = new BitmapImage(new Uri("pack://application:,,," + uri));
        img.Freeze();
        return img;
    }

    public int Count { get => (int)GetValue(CountProperty); set => SetValue(CountProperty, value); }
    public bool IsRunning { get => (bool)GetValue(IsRunningProperty); set => SetValue(IsRunningProperty, value); }

    private struct Particle
    {
        public double X, Y, Speed, Size, Phase, Wobble, Flicker; public bool Blue;
    }

    private Particle[] parts = Array.Empty<Particle>();
    private readonly Random rng = new(860);
    /// <summary>
    /// last is not reset when unhooked, so after a restart the first gap is large and the 0.1 s
    /// clamp absorbs it.
    /// </summary>
    private TimeSpan last;
    private double t;
    private bool hooked;

    public EmberField()
    {
        IsHitTestVisible = false;
        Seed();
        Loaded += (_, _) => Toggle(IsRunning);
        Unloaded += (_, _) => Toggle(false);
        IsVisibleChanged += (_, _) => Toggle(IsRunning && IsVisible);
    }

    private void Seed()
    {
        parts = new Particle[Count];
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i] = new Particle
            {
                X = rng.NextDouble(),
                Y = rng.NextDouble(),
                Speed = 0.025 + rng.NextDouble() * 0.055,
                Size = 0.35 + rng.NextDouble() * 0.65,
                Phase = rng.NextDouble() * Math.PI * 2,
                Wobble = 0.004 + rng.NextDouble() * 0.016,
                Flicker = 2 + rng.NextDouble() * 4,
                Blue = rng.NextDouble() < 0.18
            };
        }
    }

    private void Toggle(bool on)
    {
        // Subscribing requires IsLoaded; an earlier request is dropped and repeated by the Loaded
        // handler. hooked stops a second subscription, which would move particles twice per frame.
        if (on && !hooked && IsLoaded)
        {
            CompositionTarget.Rendering += Tick;
            hooked = true;
        }
        else if (!on && hooked)
        {
            CompositionTarget.Rendering -= Tick;
            hooked = false;
            InvalidateVisual();
        }
    }

    private void Tick(object? sender, EventArgs e)
    {
        var now = ((RenderingEventArgs)e).RenderingTime;
        // Rendering can fire more than once with the same RenderingTime; skipping repeats keeps
        // motion tied to elapsed time.
        if (now == last) return;
        var dt = last == TimeSpan.Zero ? 0 : Math.Min(0.1, (now - last).TotalSeconds);
        last = now;
        t += dt;

        // wrap back to the bottom with a fresh random X.
        for (int i = 0; i < parts.Length; i++)
        {
            parts[i].Y -= parts[i].Speed * dt;
            // Speed is a fraction of the height per second, from 0.025 to 0.08, so a rise takes
            // 12.5 to 40 s; adding 1 keeps any overshoot past zero.
            if (parts[i].Y < 0) { parts[i].Y += 1; parts[i].X = rng.NextDouble(); }
        }
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
        if (!hooked) return;
        var w = ActualWidth;
        var h = ActualHeight;
        foreach (var p in parts)
        {
            // fade in/out entering at the vents and rising
            var a = Math.Min(1, p.Y / 0.15) * Math.Min(1, (1 - p.Y) / 0.25);
            // Flicker swings between 0.1 and 1.0. At Y = 0.9 the fade is min(1, 6) × min(1, 0.4) =
            // 0.4, so alpha ranges from 0.04 to 0.4.
            var flick = 0.55 + 0.45 * Math.Sin(t * p.Flicker + p.Phase);
            var alpha = a * flick;
            if (alpha <= 0.02) continue;
            var size = 32 * p.Size;
            var x = (p.X + Math.Sin(t * 1.3 + p.Phase) * p.Wobble) * w - size / 2;
            var y = p.Y * h - size / 2;
            dc.PushOpacity(alpha);
            dc.DrawImage(p.Blue ? Blue : Ember, new Rect(x, y, size, size));
            dc.Pop();
        }
    }
}
