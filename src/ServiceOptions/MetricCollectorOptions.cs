using System.Threading;
using Agent.Plugins.WinInfo.Models.Configs;

namespace Agent.Plugins.WinInfo.ServiceOptions;

/// <summary>
/// Represent configuration for collecting metric from operating system.
/// </summary>
public class MetricCollectorOptions
{
    /// <summary>
    /// Agent configuration for the metrics.
    /// </summary>
    public ScrapeConfigWithCategories? ScrapeConfig { get; set; }

    /// <summary>
    /// The namespace for wmi connection.
    /// </summary>
    public string? Namespace { get; set; }

    /// <summary>
    /// Host dns name.
    /// </summary>
    /// <remarks>
    /// In testing or standalone purpose we can use IP address.
    /// </remarks>
    public string DnsHostName { get; set; } = string.Empty;

    /// <summary>
    /// The timestamp in Unix milliseconds.
    /// </summary>
    public long DateTimeUnixMilliseconds { get; set; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// The token to cancel collect metrics.
    /// </summary>
    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;
}
