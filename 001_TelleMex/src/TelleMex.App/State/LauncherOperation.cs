namespace TelleMex.App.State
{
    /// <summary>What the launcher is doing right now (background activity).</summary>
    public enum LauncherOperation
    {
        Idle, Checking, Downloading, Verifying, Installing,
        Launching, GameRunning, Failed
    }
}
