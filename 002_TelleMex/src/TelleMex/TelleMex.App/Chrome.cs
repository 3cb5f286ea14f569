using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelleMex.Core;

namespace TelleMex.App;

public sealed class ChromeSurface : Decorator
{
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(nameof(Background),
        typeof(Brush), typeof(ChromeSurface), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke),
        typeof(Brush), typeof(ChromeSurface), new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(nameof(StrokeThickness),
        typeof(double), typeof(ChromeSurface), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(nameof(Cut),
        typeof(double), typeof(ChromeSurface), new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Background { get => (Brush)GetValue(BackgroundProperty); set => SetValue(BackgroundProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public double StrokeThickness { get => (double)GetValue(StrokeThicknessProperty); set => SetValue(StrokeThicknessProperty, value); }
    public double Cut { get => (double)GetValue(CutProperty); set => SetValue(CutProperty, value); }

    private Geometry Shape(double inset = 0)
    {
        double width = Math.Max(0, ActualWidth - inset * 2), height = Math.Max(0, ActualHeight - inset * 2);
        double cut = Math.Min(Cut, Math.Min(width, height) / 2);
        StreamGeometry geometry = new();
        using (StreamGeometryContext context = geometry.Open())
        {
            context.BeginFigure(new Point(inset + cut, inset), true, true);
            context.PolyLineTo([new(inset + width, inset), new(inset + width, inset + height - cut),
                new(inset + width - cut, inset + height), new(inset, inset + height),
                new(inset, inset + cut)], true, false);
        }
        geometry.Freeze();
        return geometry;
    }

    private (double Width, double Height, double Cut) clipKey;

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var key = (ActualWidth, ActualHeight, Cut);
        if (key != clipKey) { clipKey = key; Clip = Shape(); }
        dc.DrawGeometry(Background, StrokeThickness > 0 ? new Pen(Stroke, StrokeThickness) : null,
            Shape(StrokeThickness / 2));
    }
}
