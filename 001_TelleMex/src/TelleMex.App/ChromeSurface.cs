/*
 * Draws a panel whose top-left and bottom-right corners are cut off diagonally, fills and outlines
 * it with Background, Stroke and StrokeThickness, and clips its child to the same outline. Every
 * property is registered with AffectsRender, so a change reruns OnRender. Each pass rebuilds the
 * drawn shape, but the clip is rebuilt only when the size or Cut has changed.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TelleMex.App;

public sealed class ChromeSurface : Decorator
{
    public static readonly DependencyProperty BackgroundProperty = DependencyProperty.Register(
        nameof(Background), typeof(Brush), typeof(ChromeSurface),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(
        nameof(Stroke), typeof(Brush), typeof(ChromeSurface),
        new FrameworkPropertyMetadata(Brushes.Transparent, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeThicknessProperty = DependencyProperty.Register(
        nameof(StrokeThickness), typeof(double), typeof(ChromeSurface),
        new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty CutProperty = DependencyProperty.Register(
        nameof(Cut), typeof(double), typeof(ChromeSurface),
        new FrameworkPropertyMetadata(12.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public Brush Background
    {
        get => (Brush)GetValue(BackgroundProperty);
        set => SetValue(BackgroundProperty, value);
    }

    public Brush Stroke
    {
        get => (Brush)GetValue(StrokeProperty);
        set => SetValue(StrokeProperty, value);
    }

    public double StrokeThickness
    {
        get => (double)GetValue(StrokeThicknessProperty);
        set => SetValue(StrokeThicknessProperty, value);
    }

    public double Cut
    {
        get => (double)GetValue(CutProperty);
        set => SetValue(CutProperty, value);
    }

    /// <summary>
    /// Builds the outline inside a box shrunk by inset on every side, starting just right of the
    /// top-left cut and going clockwise. For 400×220 with Cut 12 and no inset, the corners are
    /// (12,0), (400,0), (400,208), (388,220), (0,220) and (0,12). Cut is capped at half the shorter
    /// side, so a 20×10 element gets a cut of 5.
    /// </summary>
    private Geometry Shape(double inset = 0)
    {
        var width = Math.Max(0, ActualWidth - inset * 2);
        var height = Math.Max(0, ActualHeight - inset * 2);
        var cut = Math.Min(Cut, Math.Min(width, height) / 2);
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            context.BeginFigure(new(inset + cut, inset), isFilled: true, isClosed: true);
            context.PolyLineTo([
                new(inset + width, inset),
                new(inset + width, inset + height - cut),
                new(inset + width - cut, inset + height),
                new(inset, inset + height),
                new(inset, inset + cut)
            ], isStroked: true, isSmoothJoin: false);
        }

        geometry.Freeze();
        return geometry;
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        base.OnRender(drawingContext);
        var key = (ActualWidth, ActualHeight, Cut);
        // The clip uses the outline with no inset and depends only on these three values, so it is
        // rebuilt only when one of them changes.
        if (key != clipKey)
        {
            clipKey = key;
            Clip = Shape();
        }

        // The pen is centred on the path, so insetting by half the thickness keeps the stroke
        // inside the bounds; a thickness of 2 insets by 1. A thickness of zero or less draws the
        // fill only.
        drawingContext.DrawGeometry(
            Background,
            StrokeThickness > 0 ? new Pen(Stroke, StrokeThickness) : null,
            Shape(StrokeThickness / 2));
    }

    private (double Width, double Height, double Cut) clipKey;
}
