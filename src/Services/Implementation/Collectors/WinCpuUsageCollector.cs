/*
 * Turns raw per-processor counters from the Win32_PerfRawData_PerfOS_Processor WMI class into CPU
 * time metrics. GetMetricsCore first checks that CPU scraping is configured. It then runs one WMI
 * query through the injected provider, hands the result to WinCpuParser and walks the parsed rows
 * one core at a time. Each user, privileged, interrupt, idle and DPC counter that is present
 * becomes one item under the single TimeTotal metric name, told apart by its core and mode labels
 * and scaled to seconds. Optional config labels are copied onto every item, and all items share
 * the timestamp from the options.
 */
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Parsers;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using System.Text.Json;

using WmiLight;
namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

/// <summary>
/// Gets WMI access through IWmiProvider and passes the logger and the CPU category to the base
/// class, whose Logger and Category members the override below uses.
/// </summary>
internal sealed class WinCpuUsageCollector : SystemMetricCollectorBase
{
    private readonly IWmiProvider _wmiProvider;
    /// <summary>
    /// Name identifies each processor row and becomes the core label. The Percent* columns come
    /// from the raw-data class, so the loop scales them instead of using them as percentages.
    /// </summary>
    private const string CpuUsageSelectQuery = @"SELECT 
    Name, PercentDPCTime, PercentIdleTime, PercentInterruptTime, PercentPrivilegedTime, PercentProcessorTime, PercentUserTime
FROM Win32_PerfRawData_PerfOS_Processor";
    /// <summary>
    /// Dividing by 10,000,000 turns a count of 100-nanosecond units into seconds, so a raw
    /// 25,000,000 becomes 2.5.
    /// </summary>
    private const double Scale100Ns = 10000000.0;
    public WinCpuUsageCollector(ILogger<WinCpuUsageCollector> logger, IWmiProvider wmiProvider) : base(logger, Constants.MetricCategories.Cpu)
    {
        _wmiProvider = wmiProvider;
    }

    /// <summary>
    /// Returns a map from metric name to items. An empty map means CPU scraping is not configured,
    /// and a partly filled one can come back if cancellation is requested during the loop.
    /// </summary>
    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        var metricItems = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        // A null ScrapeConfig and a null ScrapeCpu both lead to the early return below, before any
        // WMI query runs.
        MetricConfigBase? config = options.ScrapeConfig?.ScrapeCpu;

        if (config == null)
        {
            return metricItems;
        }

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));
        // Runs the query on the caller's connection. The parsed sequence is enumerated twice: once
        // by the serializer in the next log call and once by the loop.
        IEnumerable<WinCpuParser.WindowsCpuInfo> windowsCpuInfoArray = WinCpuParser.Parse(_wmiProvider.GetQueryResult(CpuUsageSelectQuery, connection));

        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(windowsCpuInfoArray));

        // Config labels are gathered once per call and copied into every item. Null or empty
        // values are left out, so no blank label is emitted.
        var tags = new Dictionary<string, string>();

        if (!string.IsNullOrEmpty(config.ConfigItemComponent))
        {
            tags.Add(Constants.MetricsRequestLabels.ConfigItemComponent, config.ConfigItemComponent);
        }

        if (!string.IsNullOrEmpty(config.ConfigItemComponentSlot))
        {
            tags.Add(Constants.MetricsRequestLabels.ConfigItemComponentSlot, config.ConfigItemComponentSlot);
        }

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        foreach (var cpuInfo in windowsCpuInfoArray)
        {
            // Cancellation stops the loop between cores and returns what has been built so far,
            // without throwing.
            if (options.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // The aggregate row is skipped so only individual cores are reported. The comparison
            // is ordinal and case-sensitive.
            if (string.Equals(cpuInfo.Name, "_Total"))
            {
                continue;
            }

            // Each counter is optional: a null value yields no item for that mode, so a core can
            // have fewer than five modes.
            if (cpuInfo.PercentUserTime is not null)
            {
                const string metricName = Constants.MetricNames.Windows.CpuMetrics.TimeTotal;

                // Whichever mode appears first creates the shared list; every later block finds it
                // already present.
                if (!metricItems.ContainsKey(metricName))
                {
                    metricItems.Add(metricName, new List<MetricItem>());
                }

                // Example: a PercentUserTime of 12,340,000 gives 1.234 seconds, labelled with the
                // row's name as core and user as mode.
                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "core", cpuInfo.Name},
                                                                                      { "mode", "user"}
                                                                                  },
                    Value = cpuInfo.PercentUserTime.Value / Scale100Ns,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                // TryAdd keeps the core and mode already set, so a config label using either key
                // is ignored on this item.
                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                metricItems[metricName].Add(metricItem);
            }

            // All five blocks write into the same TimeTotal list and differ only in the mode label
            // and the counter they read.
            if (cpuInfo.PercentPrivilegedTime is not null)
            {
                const string metricName = Constants.MetricNames.Windows.CpuMetrics.TimeTotal;

                if (!metricItems.ContainsKey(metricName))
                {
                    metricItems.Add(metricName, new List<MetricItem>());
                }

                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "core", cpuInfo.Name},
                                                                                      { "mode", "privileged"}
                                                                                  },
                    Value = cpuInfo.PercentPrivilegedTime.Value / Scale100Ns,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                metricItems[metricName].Add(metricItem);
            }

            if (cpuInfo.PercentInterruptTime is not null)
            {
                const string metricName = Constants.MetricNames.Windows.CpuMetrics.TimeTotal;

                if (!metricItems.ContainsKey(metricName))
                {
                    metricItems.Add(metricName, new List<MetricItem>());
                }

                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "core", cpuInfo.Name},
                                                                                      { "mode", "interrupt"}
                                                                                  },
                    Value = cpuInfo.PercentInterruptTime.Value / Scale100Ns,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                metricItems[metricName].Add(metricItem);
            }

            if (cpuInfo.PercentIdleTime is not null)
            {
                const string metricName = Constants.MetricNames.Windows.CpuMetrics.TimeTotal;

                if (!metricItems.ContainsKey(metricName))
                {
                    metricItems.Add(metricName, new List<MetricItem>());
                }

                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "core", cpuInfo.Name},
                                                                                      { "mode", "idle"}
                                                                                  },
                    Value = cpuInfo.PercentIdleTime.Value / Scale100Ns,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                metricItems[metricName].Add(metricItem);
            }

            // The DPC block runs last, so for each core the items appear in the order user,
            // privileged, interrupt, idle, dpc.
            if (cpuInfo.PercentDPCTime is not null)
            {
                const string metricName = Constants.MetricNames.Windows.CpuMetrics.TimeTotal;

                if (!metricItems.ContainsKey(metricName))
                {
                    metricItems.Add(metricName, new List<MetricItem>());
                }

                var metricItem = new MetricItem()
                {
                    Labels = new Dictionary<string, string> {
                                                                                      { "core", cpuInfo.Name},
                                                                                      { "mode", "dpc"}
                                                                                  },
                    Value = cpuInfo.PercentDPCTime.Value / Scale100Ns,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                foreach (var tag in tags)
                {
                    metricItem.Labels.TryAdd(tag.Key, tag.Value);
                }

                metricItems[metricName].Add(metricItem);
            }
        }

        return metricItems;
    }
}
