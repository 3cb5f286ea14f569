/*
 * Downloads an image whenever SourceUrl changes and shows it either as one bitmap or, when
 * ApngFrames.Split returns more than one frame, as an animation. For an animation, every frame is
 * first composed into a full-canvas bitmap, and a DispatcherTimer then cycles through them. Each
 * tick advances one frame and resets the interval to that frame's delay. The timer runs only while
 * the control is loaded and holds more than one frame. Each load bumps a request counter, so a
 * download that finishes after a newer one has started is dropped. Load failures are written to
 * CrashLog.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using TelleMex.Core;

namespace TelleMex.App;

/// <summary>
/// Image fetched from <see cref="SourceUrl"/>: an APNG plays its frames (ApngFrames), a plain PNG is shown as is.
/// </summary>
public sealed class ApngImage : Image
{
    /// <summary>
    /// The change callback starts LoadAsync without awaiting it, so all load errors must be caught
    /// inside LoadAsync.
    /// </summary>
    public static readonly DependencyProperty SourceUrlProperty = DependencyProperty.Register(
        nameof(SourceUrl), typeof(string), typeof(ApngImage),
        new PropertyMetadata(null, (d, e) => _ = ((ApngImage)d).LoadAsync((string?)e.NewValue)));

    /// <summary>
    /// One client is shared by every instance. It is created on the first load with the pinned TLS
    /// handler and a 12-second timeout.
    /// </summary>
    private static HttpClient? http;
    private readonly DispatcherTimer timer = new();
    /// <summary>
    /// frames and delays are parallel arrays indexed by frame. request numbers the loads so that
    /// stale results can be recognised.
    /// </summary>
    private BitmapSource[] frames = [];
    private int[] delays = [];
    private int frame;
    private int request;

    public ApngImage()
    {
        timer.Tick += (_, _) => Show(frame + 1);
        // The Loaded handler checks frames.Length, so an image with zero or one frame never starts
        // the timer.
        Loaded += (_, _) => { if (frames.Length > 1) timer.Start(); };
        Unloaded += (_, _) => timer.Stop();
    }

    public string? SourceUrl
    {
        get => (string?)GetValue(SourceUrlProperty);
        set => SetValue(SourceUrlProperty, value);
    }

    private async Task LoadAsync(string? url)
    {
        // Example: load A takes number 1, then load B takes 2. When A's download completes, 1 !=
        // 2, so A returns without touching the display.
        var current = ++request;
        timer.Stop();
        // Clearing frames before the await means a Loaded event during the download cannot restart
        // the previous animation.
        frames = [];
        Source = null;
        if (string.IsNullOrEmpty(url)) return;
        try
        {
            http ??= new HttpClient(PinnedTls.CreateHandler()) { Timeout = TimeSpan.FromSeconds(12) };
            var data = await http.GetByteArrayAsync(url);
            if (current != request) return;
            var parts = ApngFrames.Split(data);
            // With zero or one parsed frame, the whole downloaded file is decoded as an ordinary
            // PNG.
            if (parts.Count <= 1)
            {
                Source = Png(data);
                return;
            }
            frames = Compose(parts);
            delays = parts.Select(p => p.DelayMs).ToArray();
            Show(0);
            // If the control is not loaded yet, the Loaded handler starts the timer later.
            if (IsLoaded) timer.Start();
        }
        catch (Exception ex)
        {
            CrashLog.Write(ex);
        }
    }

    private void Show(int index)
    {
        // The modulo wraps the index: with 3 frames, index 3 becomes frame 0. The interval then
        // takes this frame's own delay for the next tick.
        frame = index % frames.Length;
        Source = frames[frame];
        timer.Interval = TimeSpan.FromMilliseconds(delays[frame]);
    }

    /// <summary>
    /// OnLoad decodes the whole stream immediately, so the bitmap does not depend on the
    /// MemoryStream afterwards.
    /// </summary>
    private static BitmapSource Png(byte[] data) =>
        BitmapFrame.Create(new MemoryStream(data), BitmapCreateOptions.None, BitmapCacheOption.OnLoad);

    // Draws every frame onto the APNG canvas with its blend (0 replaces its area) and dispose
    // (1 clears its area, 2 restores the previous canvas) operations.
    private static BitmapSource[] Compose(IReadOnlyList<ApngFrames.Frame> parts)
    {
        var canvas = new Rect(0, 0, parts[0].CanvasWidth, parts[0].CanvasHeight);
        BitmapSource? background = null;
        var result = new BitmapSource[parts.Count];
        for (var i = 0; i < parts.Count; i++)
        {
            var part = parts[i];
            var area = new Rect(part.X, part.Y, part.Width, part.Height);
            // When Blend is 0, the frame's area is cut out of the background before the frame is
            // drawn. Otherwise the empty default Rect cuts nothing, and the frame is drawn over
            // the background.
            result[i] = Render(canvas, background, part.Blend == 0 ? area : default, Png(part.Png), area);
            // This sets the background for the next frame. Dispose 1 re-renders this result with
            // the frame's area cleared. Dispose 2 keeps the canvas from before this frame. Any
            // other value keeps this frame as drawn.
            background = part.Dispose switch
            {
                1 => Render(canvas, result[i], area, null, area),
                2 => background,
                _ => result[i]
            };
        }
        return result;
    }

    private static BitmapSource Render(Rect canvas, BitmapSource? background, Rect cleared, BitmapSource? image, Rect area)
    {
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            if (background is not null)
            {
                context.PushClip(new CombinedGeometry(GeometryCombineMode.Exclude,
                    new RectangleGeometry(canvas), new RectangleGeometry(cleared)));
                context.DrawImage(background, canvas);
                context.Pop();
            }
            if (image is not null) context.DrawImage(image, area);
        }
        // The bitmap is the canvas size at 96 DPI, and Freeze makes it unchangeable once rendered.
        var target = new RenderTargetBitmap((int)canvas.Width, (int)canvas.Height, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
