namespace TelleMex.App.State
{
    /// <summary>Whether the user has a valid launcher session.</summary>
    public enum SessionReadiness { Unknown, Guest, Authenticated, Expired }
}
