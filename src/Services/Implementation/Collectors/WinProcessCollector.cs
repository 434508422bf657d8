/*
 * Builds per-process metrics from WMI for every process entry in the scrape config. For each entry
 * it runs two name-filtered queries, one against the per-process performance class and one against
 * Win32_Process, parses both through WinProcessParser, and adds items to a single map keyed by
 * metric name. Win32_Process rows whose command line matches the entry's regex yield a state item
 * and a per-name count. Performance rows yield CPU, memory, thread, I/O, handle and uptime items,
 * each only when its reading is above zero. Every item carries a name label, the optional
 * component labels from the config and the timestamp from the options.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Parsers;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using WmiLight;

// ReSharper disable UseCollectionExpression

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

internal sealed class WinProcessCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// Selects only the columns used for the performance metrics; the WHERE clause is appended per
    /// config entry.
    /// </summary>
    private const string ProcessPerfProcSelectQuery = @"SELECT 
    Name,
    PercentProcessorTime,
    WorkingSetPrivate,
    ThreadCount,
    IOReadBytesPerSec,
    IOWriteBytesPerSec,
    HandleCount,
    ElapsedTime
FROM Win32_PerfFormattedData_PerfProc_Process";

    /// <summary>
    /// Supplies the name, execution state and command line used for the state and count items; the
    /// name filter is appended per entry.
    /// </summary>
    private const string ProcessSelectQuery = @"SELECT 
    Name,
    ExecutionState,
    CommandLine
FROM Win32_Process";

    /// <summary>
    /// Maps Win32_Process ExecutionState codes to the state label. A code outside 0–5 still
    /// produces a state item with the raw code as its value, only without a state label.
    /// </summary>
    private static readonly IReadOnlyDictionary<int, string> _statuses =
        new Dictionary<int, string>
        {
            { 0, "Unknown" },
            { 1, "Other" },
            { 2, "Ready" },
            { 3, "Running" },
            { 4, "Blocked" },
            { 5, "Suspended" }
        };

    private readonly IWmiProvider _wmiProvider;

    /// <summary>
    /// Passes the Process category to the base class, and the log messages report it as Category.
    /// </summary>
    public WinProcessCollector(
        ILogger<WinProcessCollector> logger,
        IWmiProvider wmiProvider) : base(logger, Constants.MetricCategories.Process)
    {
        _wmiProvider = wmiProvider;
    }

    [SuppressMessage(
        "Microsoft.Reliability",
        "CA2000: Dispose objects before losing scope", Justification = "ManagementObject not support IDispose")]
    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(
        WmiConnection connection,
        MetricCollectorOptions options)
    {
        // Shared by every config entry, so items from several entries with the same metric name
        // land in the same list.
        var metricsMap = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        var processConfig = options.ScrapeConfig?.ScrapeProcesses;
        // A missing process section or an empty list of entries returns the empty map without
        // touching WMI.
        if (processConfig is null || !processConfig.Configs.Any())
        {
            return metricsMap;
        }

        // The whole section is serialized into the debug log on each call.
        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(processConfig));

        foreach (var config in processConfig.Configs)
        {
            // Rebuilt for each entry from the section-level component fields, which are the same
            // for every entry; empty or null values add no label.
            var defaultLabels = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(processConfig.ConfigItemComponent))
            {
                defaultLabels.Add(Constants.MetricsRequestLabels.ConfigItemComponent, processConfig.ConfigItemComponent);
            }

            if (!string.IsNullOrEmpty(processConfig.ConfigItemComponentSlot))
            {
                defaultLabels.Add(Constants.MetricsRequestLabels.ConfigItemComponentSlot, processConfig.ConfigItemComponentSlot);
            }

            // The performance query drops the file extension while the Win32_Process query keeps
            // it. For a config name "notepad.exe", the first filters on LIKE '%notepad%' and the
            // second on LIKE '%notepad.exe%'. Both patterns match any name containing the text, so
            // one entry can pick up several processes.
            var perfProcSelectQuery = GetPerfProcSelectQuery(ProcessPerfProcSelectQuery, config.Name);
            var perfProcInstances = _wmiProvider.GetQueryResult(perfProcSelectQuery, connection);
            var perfProcessInfos = WinProcessParser.Parse(perfProcInstances);
            Logger.LogDebug("Raw result for {Category} metrics in Win32_PerfFormattedData_PerfProc_Process: {Raw}",
                Category, JsonSerializer.Serialize(perfProcessInfos));

            var processSelectQuery = GetProcessSelectQuery(ProcessSelectQuery, config.Name);
            var processInstances = _wmiProvider.GetQueryResult(processSelectQuery, connection);
            var processInfos = WinProcessParser.Parse(processInstances);
            Logger.LogDebug("Raw result for {Category} metrics in Win32_Process: {Raw}",
                Category, JsonSerializer.Serialize(processInfos));

            Logger.LogDebug("Parsing result for {Category} metrics", Category);

            // Counts are kept per entry, so a process name matched by two entries gets a separate
            // count item under each.
            var totalCountMetricItems = new Dictionary<string, MetricItem>();
            foreach (var processInfo in processInfos)
            {
                // A cancel request breaks this loop and the performance loop below breaks at its
                // own check. The outer loop still moves on, though, and runs both queries for any
                // remaining entries.
                if (options.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // State and count items need all three conditions: a regex in the entry, a
                // non-empty command line and a match. An entry without a regex gets only the
                // performance items.
                if (!string.IsNullOrEmpty(config.CommandLineMatchRegex) && !string.IsNullOrEmpty(processInfo.CommandLine) && Regex.IsMatch(processInfo.CommandLine, config.CommandLineMatchRegex))
                {
                    var stateMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = processInfo.Name },
                        Value = processInfo.ExecutionState,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    // For code 3 the item holds value 3 and the label state="Running".
                    if (_statuses.TryGetValue(processInfo.ExecutionState, out var status))
                    {
                        stateMetricItem.Labels.Add("state", status);
                    }

                    // TryAdd keeps labels already set, so name and state win over a default label
                    // with the same key.
                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        stateMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    // Each metric list is created the first time an item for it appears, so a
                    // metric with no qualifying process is absent from the map rather than empty.
                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.State))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.State, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.State].Add(stateMetricItem);

                    // One item per name counts the instances whose command line matches the regex:
                    // a later match of the same name adds one to it.
                    if (totalCountMetricItems.TryGetValue(processInfo.Name ?? string.Empty, out var countedMetricItem))
                    {
                        // Because of the continue, no second item is created: three matching
                        // instances of one name give a single count item. Null names share the
                        // empty-string key.
                        countedMetricItem.Value++;
                        continue;
                    }

                    var totalCountMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = processInfo.Name },
                        Value = 1,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };
                    totalCountMetricItems.Add(processInfo.Name ?? string.Empty, totalCountMetricItem);

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        totalCountMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.Count))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.Count, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.Count].Add(totalCountMetricItem);
                }
            }

            // Runs over every performance row of this entry. Each of the six readings is checked
            // on its own, so one row can add anywhere from zero to six items.
            foreach (var perfProcessInfo in perfProcessInfos)
            {
                if (options.CancellationToken.IsCancellationRequested)
                {
                    break;
                }

                // A reading of zero produces no item. CPU is divided by 100, so a
                // PercentProcessorTime of 250 becomes 2.5 and 50 becomes 0.5.
                if (perfProcessInfo is { PercentProcessorTime: > 0 })
                {
                    var cpuTimeMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = Convert.ToDouble(perfProcessInfo.PercentProcessorTime) / 100,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        cpuTimeMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.Cpu))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.Cpu, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.Cpu].Add(cpuTimeMetricItem);
                }

                // The private working set is stored unchanged, and a zero reading skips the item.
                if (perfProcessInfo is { WorkingSetPrivate: > 0 })
                {
                    var memoryBytesMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.WorkingSetPrivate,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        memoryBytesMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.Memory))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.Memory, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.Memory].Add(memoryBytesMetricItem);
                }

                if (perfProcessInfo is { ThreadCount: > 0 })
                {
                    var countThreadsMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.ThreadCount,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        countThreadsMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.ThreadsCount))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.ThreadsCount, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.ThreadsCount].Add(countThreadsMetricItem);
                }

                // The per-second read reading is stored as is under the ReadBytesTotal name; the
                // write branch below does the same for writes.
                if (perfProcessInfo is { IOReadBytesPerSec: > 0 })
                {
                    var readBytesMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.IOReadBytesPerSec,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        readBytesMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.ReadBytesTotal))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.ReadBytesTotal, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.ReadBytesTotal].Add(readBytesMetricItem);
                }

                if (perfProcessInfo is { IOWriteBytesPerSec: > 0 })
                {
                    var writeBytesMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.IOWriteBytesPerSec,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        writeBytesMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.WriteBytesTotal))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.WriteBytesTotal, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.WriteBytesTotal].Add(writeBytesMetricItem);
                }

                // Handle counts are recorded under the FilesCount metric.
                if (perfProcessInfo is { HandleCount: > 0 })
                {
                    var openFileDescMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.HandleCount,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        openFileDescMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.FilesCount))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.FilesCount, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.FilesCount].Add(openFileDescMetricItem);
                }

                // ElapsedTime is stored unchanged as the uptime value, and a zero reading yields
                // no item.
                if (perfProcessInfo is { ElapsedTime: > 0 })
                {
                    var uptimeMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string> { ["name"] = perfProcessInfo.Name },
                        Value = perfProcessInfo.ElapsedTime,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (KeyValuePair<string, string> label in defaultLabels)
                    {
                        uptimeMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ProcessMetrics.Uptime))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ProcessMetrics.Uptime, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ProcessMetrics.Uptime].Add(uptimeMetricItem);
                }
            }
        }

        // The map may be empty, or partial after a cancellation.
        return metricsMap;
    }

    /// <summary>
    /// Path.GetFileNameWithoutExtension also drops any directory part, so C:\apps\tool.exe filters
    /// on '%tool%'.
    /// </summary>
    private static string GetPerfProcSelectQuery(string query, string processName) =>
        query + " WHERE Name LIKE '%" + EscapeWqlLiteral(Path.GetFileNameWithoutExtension(processName)) + "%'";

    /// <summary>
    /// The config name goes in whole, directory and extension included.
    /// </summary>
    private static string GetProcessSelectQuery(string query, string processName) =>
        query + " WHERE Name LIKE '%" + EscapeWqlLiteral(processName) + "%'";

    /// <summary>
    /// Backslashes are doubled before quotes are escaped; in the other order, the backslash added
    /// before a quote would be doubled too. So a'b\c becomes a\'b\\c. Null stays null, and the
    /// string concatenation in the callers turns that into '%%', which matches every name.
    /// </summary>
    private static string? EscapeWqlLiteral(string? value) =>
        value?.Replace("\\", "\\\\").Replace("'", "\\'");
}
