namespace TelleMex.App.Starter
{
    /// <summary>
    /// Intro screen phases.
    /// </summary>
    public enum StarterPhase { Idle, Intro, Loading, Ready, Error, Launching }
}
