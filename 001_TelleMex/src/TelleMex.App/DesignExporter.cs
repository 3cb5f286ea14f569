/*
 * Renders the window's styled buttons, icons, titles and surfaces off-screen and writes each one
 * as a PNG into the destination folder, which is created if needed. The local Save helper lays out
 * one detached element at a fixed logical size and rasterises it at triple resolution. The loops
 * and calls below feed it hard-coded file names, texts and resource keys. FindResource throws for
 * a key the window cannot resolve, which stops the export at that element. Files that already
 * exist under the same name are overwritten.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TelleMex.App;

public static class DesignExporter
{
    public static void Export(Window window, string destination)
    {
        var root = Path.GetFullPath(destination);
        Directory.CreateDirectory(root);

        static void Save(Window window, string root, string name, FrameworkElement element, double width, double height)
        {
            // The element is not in the window's tree, so it borrows the window's resources for
            // lookups made by its style. Measure and Arrange are called by hand to give it a
            // layout before it is rendered.
            element.Resources = window.Resources;
            element.Width = width;
            element.Height = height;
            element.Measure(new(width, height));
            element.Arrange(new(0, 0, width, height));
            element.UpdateLayout();

            // Pixel size and DPI are both tripled, so logical units keep their proportions: a
            // 320×72 button becomes a 960×216 bitmap at 288 DPI. Width and height are cast to int
            // before they are multiplied.
            var scale = 3;
            var target = new RenderTargetBitmap(
                (int)width * scale,
                (int)height * scale,
                96 * scale,
                96 * scale,
                PixelFormats.Pbgra32);
            target.Render(element);
            var encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(target));
            using var stream = File.Create(Path.Combine(root, name + ".png"));
            encoder.Save(stream);
        }

        foreach (var (name, text, style) in new[]
        {
            ("button-play", "GRAJ", "PrimaryButton"),
            ("button-update", "AKTUALIZUJ", "PrimaryButton"),
            ("button-read-more", "Czytaj wiecej", "SecondaryButton"),
            ("button-repair", "Napraw pliki", "SecondaryButton"),
            ("button-folder", "Folder klienta", "SecondaryButton"),
            ("button-help", "Pomoc", "SecondaryButton"),
        })
        {
            Save(window, root, name, new Button
            {
                Content = text,
                Style = (Style)window.FindResource(style),
            }, 320, 72);
        }

        // Each name serves as both the resource suffix and the file suffix: "Home" reads IconHome
        // and writes icon-home.png.
        foreach (var icon in new[] { "Home", "News", "Updates", "Library", "Settings", "Help", "Online", "Offline", "Play", "Folder", "Repair" })
        {
            Save(window, root, "icon-" + icon.ToLowerInvariant(), new Image
            {
                Source = (ImageSource)window.FindResource("Icon" + icon),
            }, 64, 64);
        }

        foreach (var (name, text) in new[]
        {
            ("title-news", "Aktualnosci"),
            ("title-world", "Dalsavik"),
            ("title-client", "Twoj klient"),
            ("menu-start", "Start"),
            ("menu-news", "Aktualnosci"),
            ("menu-updates", "Aktualizacje"),
            ("menu-library", "Biblioteka"),
            ("menu-settings", "Ustawienia"),
        })
        {
            Save(window, root, name, new TextBlock
            {
                Text = text,
                Style = (Style)window.FindResource("SectionTitle"),
                VerticalAlignment = VerticalAlignment.Center,
            }, 420, 64);
        }

        Save(window, root, "logo", new TextBlock
        {
            Text = "DALSAVIK",
            FontFamily = (FontFamily)window.FindResource("Martel"),
            FontSize = 74,
            Foreground = new SolidColorBrush(Color.FromRgb(244, 228, 189)),
        }, 500, 120);
        Save(window, root, "subtitle", new TextBlock
        {
            Text = "C H R O N I C L E S   O F   A D V E N T U R E",
            FontSize = 10,
            Foreground = new SolidColorBrush(Color.FromRgb(203, 211, 203)),
        }, 500, 40);
        Save(window, root, "description", new TextBlock
        {
            Text = "Odkrywaj zapomniane szlaki  Zbierz druzyne i napisz wlasna historie w swiecie Galmelin",
            Style = (Style)window.FindResource("Description"),
        }, 380, 70);
        // The surfaces get a size here so ChromeSurface has non-zero dimensions for its cut
        // outline and clip.
        Save(window, root, "panel-background", new ChromeSurface
        {
            Style = (Style)window.FindResource("PanelSurface"),
        }, 400, 220);
        Save(window, root, "card-background", new ChromeSurface
        {
            Style = (Style)window.FindResource("CardSurface"),
        }, 400, 224);
        Save(window, root, "progress-track", new ProgressBar
        {
            Style = (Style)window.FindResource("DownloadProgress"),
            Value = 65,
            Maximum = 100,
            VerticalAlignment = VerticalAlignment.Center,
        }, 600, 12);
    }
}
