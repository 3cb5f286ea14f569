namespace TelleMex.App.State
{
    /// <summary>The single action the main play button should offer the user.</summary>
    public enum PrimaryAction
    {
        Retry, Update, Install, Login, Play, GameRunning, Progress
    }
}
