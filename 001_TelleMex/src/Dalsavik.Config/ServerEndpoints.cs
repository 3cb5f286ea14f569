namespace Dalsavik.Config
{
    /// <summary>
    /// Global default configuration for timeouts and health checks.
    /// </summary>
    public class CheckDefaultsConfig { }

    /// <summary>
    /// A game server endpoint.
    /// </summary>
    public class GameServerEndpoint { }

    /// <summary>
    /// A build server endpoint.
    /// </summary>
    public class BuildServerEndpoint { }

    /// <summary>
    /// An update server endpoint.
    /// </summary>
    public class UpdateServerEndpoint { }
}
