namespace TelleMex.App.Navigation
{
    /// <summary>Keeps the shell's current route and, when asked, the one it came from.</summary>
    public sealed class LauncherRouter
    {
        public LauncherRoute Current { get; private set; } = LauncherRoute.Home;
        public LauncherRoute? Previous { get; private set; }

        public void Navigate(LauncherRoute route, bool recordPrevious)
        {
            if (recordPrevious && route != Current) Previous = Current;
            Current = route;
        }
    }
}
