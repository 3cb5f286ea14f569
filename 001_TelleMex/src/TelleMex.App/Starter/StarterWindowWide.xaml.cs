namespace TelleMex.App.Starter;

/// <summary>Poziomy bliźniak <see cref="StarterWindow"/> (ustawienie "Szeroki układ").</summary>
public partial class StarterWindowWide : StarterWindowBase
{
    /// <summary>
    /// Wide variant; it differs from the portrait one only in its video file names.
    /// </summary>
    protected override string BackgroundVideo => "bg_loop_wide";

    protected override string GateVideoName => "gate_open_transition_wide";

    public StarterWindowWide(StarterContext ctx)
    {
        InitializeComponent();
        Attach(ctx);
    }
}
