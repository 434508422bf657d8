/*
 * Everything one scrape task needs: the target, the categories, labels, cancellation and a timeout
 * string.
 */
using System.Collections.Immutable;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models.Configs;

namespace Agent.Plugins.WinInfo.Models;

public class TaskParameters
{
    public long? ConfigItemId { get; set; }

    public Guid SyncUuid { get; set; } = Guid.Empty;

    public WmiConfig? WmiConfig { get; set; }

    /// <summary>
    /// MetricsHelper parses this with ToTimeSpan; text it cannot parse leaves the scrape with no
    /// time limit beyond CancellationToken.
    /// </summary>
    public string ScrapeTimeout { get; set; } = Constants.ScrapeTimeout;

    public ScrapeConfigWithCategories? ScrapeConfig { get; set; }

    public CancellationToken CancellationToken { get; set; } = CancellationToken.None;

    public Dictionary<string, string> Labels { get; set; } = new();
}
