namespace TelleMex.App.Navigation
{
    /// <summary>All top-level routes in the launcher shell.</summary>
    public enum LauncherRoute
    {
        Home, Account, AccountManagement, Casino, Wheel, Television,
        Wiki, Rules, Map, Help, Report, Settings, Mailbox
    }
}
