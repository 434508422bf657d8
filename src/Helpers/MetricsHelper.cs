using System.Collections.Immutable;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Extentions;
using Agent.Plugins.WinInfo.Models;

namespace Agent.Plugins.WinInfo.Helpers;

public static class MetricsHelper
{
    /// <summary>
    /// Lists the enabled categories in a fixed order, from cpu to process. A null ScrapeConfig
    /// gives an empty list.
    /// </summary>
    public static IEnumerable<string> GetMetricCategories(TaskParameters config)
    {
        List<string> listMetricSourceCategories = new();

        if (config.ScrapeConfig?.ScrapeCpu?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Cpu);

        if (config.ScrapeConfig?.ScrapeMemory?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Memory);

        if (config.ScrapeConfig?.ScrapeOsInfo?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Os);

        if (config.ScrapeConfig?.ScrapeNetwork?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Network);

        if (config.ScrapeConfig?.ScrapeLogicalDisk?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.LogicalDisk);

        if (config.ScrapeConfig?.ScrapeDisk?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Disk);

        if (config.ScrapeConfig?.ScrapeServices?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Service);

        if (config.ScrapeConfig?.ScrapeProcesses?.Enabled == true)
            listMetricSourceCategories.Add(Constants.MetricCategories.Process);

        return listMetricSourceCategories;
    }

    /// <summary>
    /// Copies each group's list into an object-typed dictionary, keeping the same keys.
    /// </summary>
    public static IDictionary<string, object> GetFormattedDictionary(
        Dictionary<string, List<string>> metrics)
    {
        Dictionary<string, object> formattedMetrics = new();

        // Add throws on a duplicate key, but a source dictionary cannot hold duplicate keys.
        foreach (var group in metrics)
            formattedMetrics.Add(group.Key, group.Value);

        return formattedMetrics;
    }

    /// <summary>
    /// Returns a source whose token fires on whichever comes first: the caller's token or the
    /// parsed timeout. The caller disposes it, which stops the timer and unlinks the caller's token.
    /// </summary>
    public static CancellationTokenSource GetCancellationTokenSourceWithScrapeTimeout(string scrapeTimeoutRaw, CancellationToken token)
    {
        var scrapeTimeout = scrapeTimeoutRaw.ToTimeSpan();
        var scrapeTimeoutCts = CancellationTokenSource.CreateLinkedTokenSource(token);

        // If the timeout text cannot be parsed, the source follows the caller's token alone, so no
        // time limit applies.
        if (scrapeTimeout is null)
            return scrapeTimeoutCts;

        // The timer starts now. For example, with "10s" the token cancels ten seconds after this
        // call; a zero timeout cancels it at once, as a source made with that delay would be.
        if (scrapeTimeout.Value == TimeSpan.Zero)
            scrapeTimeoutCts.Cancel();
        else
            scrapeTimeoutCts.CancelAfter(scrapeTimeout.Value);

        return scrapeTimeoutCts;
    }
}
