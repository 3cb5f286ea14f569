namespace TelleMex.App.Starter;

public partial class StarterWindow : StarterWindowBase
{
	/// <summary>
	/// Portrait variant; it differs from the wide one only in its video file names.
	/// </summary>
	protected override string BackgroundVideo => "bg_loop_portrait";

	protected override string GateVideoName => "gate_open_transition_portrait";

	public StarterWindow(StarterContext ctx)
	{
		InitializeComponent();
		Attach(ctx);
	}
}
