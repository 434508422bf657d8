/*
 * Reports each physical disk from the Win32_DiskDrive WMI class as one info metric plus one series
 * per known status. GetMetricsCore returns nothing unless disk scraping is configured. Otherwise
 * it queries through the injected provider, parses the rows with WinDiskInfoParser and filters
 * disk names by the configured include and exclude regular expressions. For every disk kept, it
 * adds an info item of value 1 carrying caption, device id, model and name. It also adds five
 * status items that share the name label, so they can be joined to that info item.
 */
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Parsers;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using WmiLight;

using System.Text.RegularExpressions;

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

internal sealed class WinDiskCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// All known statuses are reported for each disk: the current status gets the value 1, all others 0.
    /// </summary>
    private static readonly string[] _statuses = ["OK", "Error", "Degraded", "Pred Fail", "Unknown"];
    /// <summary>
    /// Status feeds the status series; Name, Caption, Model and DeviceID become labels on the info
    /// item.
    /// </summary>
    private const string DiskSelectQuery = @"SELECT 
    Name,         
    Caption,       
    Model,       
    DeviceID,
    Status
FROM Win32_DiskDrive";
    private readonly IWmiProvider _wmiProvider;
    public WinDiskCollector(ILogger<WinDiskCollector> logger, IWmiProvider wmiProvider) : base(logger, Constants.MetricCategories.Disk)
    {
        _wmiProvider = wmiProvider;
    }

    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        var metricItems = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        // With no disk config the method returns an empty dictionary without querying WMI.
        DiskMetricConfig? config = options.ScrapeConfig?.ScrapeDisk;

        if (config == null)
        {
            return metricItems;
        }

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));
        IEnumerable<WinDiskInfoParser.WindowsDiskInfo> windowsDiskInfoArray = WinDiskInfoParser.Parse(_wmiProvider.GetQueryResult(DiskSelectQuery, connection));

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(windowsDiskInfoArray));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        foreach (WinDiskInfoParser.WindowsDiskInfo diskInfo in windowsDiskInfoArray)
        {
            // Cancellation ends the loop between disks and returns the items gathered so far.
            if (options.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // An empty or blank match pattern matches every disk. A disk is kept only if it matches
            // that pattern and does not match the exclude pattern.
            var matchName = string.IsNullOrWhiteSpace(config.NameMatchRegex) || Regex.IsMatch(diskInfo.Name, config.NameMatchRegex);
            // If either setting holds an invalid pattern, Regex.IsMatch throws an
            // ArgumentException out of this method.
            var mismatchName = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) && Regex.IsMatch(diskInfo.Name, config.NameMismatchRegex);

            if (matchName && !mismatchName)
            {
                // TrimStart drops every leading backslash and dot, so a name such as
                // \\.\PHYSICALDRIVE0 becomes PHYSICALDRIVE0. The device_id label below is trimmed
                // the same way.
                var tags = new Dictionary<string, string>
                {
                    { "name", diskInfo.Name.TrimStart('\\', '.', '\\') }
                };

                // The value is always 1; the item exists to carry the descriptive labels.
                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "caption", diskInfo.Caption},
                                                                                      { "device_id", diskInfo.DeviceID.TrimStart('\\', '.', '\\')},
                                                                                      { "model", diskInfo.Model}
                                                                                  },
                    Value = 1,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };


                // Name is the only tag, and none of the three labels above uses that key, so
                // TryAdd always adds it here.
                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                if (!metricItems.ContainsKey(Constants.MetricNames.Windows.DiskMetrics.Info))
                {
                    metricItems.Add(Constants.MetricNames.Windows.DiskMetrics.Info, new List<MetricItem>());
                }

                metricItems[Constants.MetricNames.Windows.DiskMetrics.Info].Add(metricItem);

                // Matching ignores case, so "ok" still sets OK to 1. A status that is not in the
                // list, or is null, leaves all five at 0.
                foreach (var status in _statuses)
                {
                    bool statusValue = string.Equals(status, diskInfo.Status, StringComparison.OrdinalIgnoreCase);

                    // Status items carry only the status and name labels, not caption, device id
                    // or model.
                    var statusMetricItem = new MetricItem()
                    {
                        Labels = new Dictionary<string, string> { { "status", status } },
                        Value = statusValue ? 1 : 0,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (var tag in tags)
                    {
                        statusMetricItem.Labels.TryAdd(tag.Key, tag.Value);
                    }

                    if (!metricItems.ContainsKey(Constants.MetricNames.Windows.DiskMetrics.Status))
                    {
                        metricItems.Add(Constants.MetricNames.Windows.DiskMetrics.Status, new List<MetricItem>());
                    }

                    metricItems[Constants.MetricNames.Windows.DiskMetrics.Status].Add(statusMetricItem);
                }

            }
        }

        return metricItems;
    }
}
