namespace TelleMex.App.State
{
    /// <summary>What the installation looks like from a structural point of view.</summary>
    public enum InstallationReadiness { Unknown, Missing, UpdateRequired, Ready, Failed }
}
