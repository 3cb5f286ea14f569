namespace TelleMex.App.Starter
{
    /// <summary>
    /// Intro screen phases.
    /// </summary>
    public enum StarterPhase { Intro, Loading, Ready, Error, Launching }
}
