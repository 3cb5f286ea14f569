using System.Collections.Generic;

namespace Dalsavik.Config
{
    /// <summary>
    /// Root configuration for the Dalsavik client.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Configuration for application update checks.
        /// </summary>
        public UpdateConfig Update { get; set; } = new UpdateConfig();
        /// <summary>
        /// Configuration for health checks and failover.
        /// </summary>
        public ChecksConfig Checks { get; set; } = new ChecksConfig();
    }

    /// <summary>
    /// Configuration for application version checks.
    /// </summary>
    public class UpdateConfig
    {
        /// <summary>
        /// If true, the client will automatically check for updates on startup.
        /// </summary>
        public bool AutoCheckUpdates { get; set; }
    }

    /// <summary>
    /// Configuration for server endpoints and health checks.
    /// </summary>
    public class ChecksConfig
    {
        /// <summary>
        /// Interval in milliseconds between checks for the active server during the session.
        /// </summary>
        public int ActiveServerCheckIntervalMs { get; set; } = Defaults.ActiveServerCheckIntervalMs;

        /// <summary>
        /// Interval in milliseconds between passive availability checks for available servers.
        /// Set to 0 to disable passive checks.
        /// </summary>
        public int AvailableServerCheckIntervalMs { get; set; }

        /// <summary>
        /// Interval in milliseconds between periodic maintenance mode checks.
        /// </summary>
        public int MaintenanceCheckIntervalMs { get; set; } = Defaults.MaintenanceCheckIntervalMs;
        /// <summary>
        /// Whether maintenance checks are allowed to run during active gameplay.
        /// </summary>
        public bool AllowMaintenanceChecksInGame { get; set; }

        /// <summary>
        /// Global default configuration for timeouts and health checks.
        /// </summary>
        public CheckDefaultsConfig CheckDefaults { get; set; } = new CheckDefaultsConfig();

        /// <summary>
        /// List of game server endpoints.
        /// </summary>
        public List<GameServerEndpoint> Game { get; set; } = new List<GameServerEndpoint>();

        /// <summary>
        /// List of build server endpoints.
        /// </summary>
        public List<BuildServerEndpoint> Build { get; set; } = new List<BuildServerEndpoint>();

        /// <summary>
        /// List of update server endpoints.
        /// </summary>
        public List<UpdateServerEndpoint> Update { get; set; } = new List<UpdateServerEndpoint>();
    }

    /// <summary>
    /// Default values used by the Dalsavik client.
    /// </summary>
    public static class Defaults
    {
        /// <summary>
        /// Default interval for active server health checks (60 seconds).
        /// </summary>
        public const int ActiveServerCheckIntervalMs = 60000;

        /// <summary>
        /// Default interval for maintenance mode checks (10 seconds).
        /// </summary>
        public const int MaintenanceCheckIntervalMs = 10000;
    }
}
