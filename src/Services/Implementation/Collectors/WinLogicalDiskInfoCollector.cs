/*
 * Builds per-volume size, free space, queue and I/O metrics by combining two WMI queries run
 * through the injected provider. Volume names and file systems come from Win32_LogicalDisk and
 * decide which volumes are reported. The counters come from Win32_PerfRawData_PerfDisk_LogicalDisk
 * and are looked up for each kept volume by exact name. Nothing is queried unless logical-disk
 * scraping is configured. Every counter present for a volume becomes one item under its own metric
 * name, labelled with the volume and stamped with the timestamp from the options.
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

internal sealed class WinLogicalDiskInfoCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// Each counter column is checked for null before use, so a missing value drops only that one
    /// metric for that volume.
    /// </summary>
    private const string PerfSelectQuery = @"SELECT 
    Name, 
    PercentFreeSpace, 
    PercentFreeSpace_Base, 
    CurrentDiskQueueLength, 
    AvgDiskReadQueueLength,
    AvgDiskWriteQueueLength,
    DiskReadsPersec, 
    PercentDiskWriteTime, 
    DiskWritesPersec
FROM Win32_PerfRawData_PerfDisk_LogicalDisk";

    /// <summary>
    /// This query drives the loop: a volume absent here is never reported, even if it has a perf
    /// row.
    /// </summary>
    private const string DiskSelectQuery = @"SELECT 
    Name, FileSystem
FROM Win32_LogicalDisk";
    /// <summary>
    /// This is the same divisor as in the CPU collector: 10,000,000 raw 100-nanosecond units make
    /// 1.0 second.
    /// </summary>
    private const double Scale100Ns = 10000000.0;
    private readonly IWmiProvider _wmiProvider;

    public WinLogicalDiskInfoCollector(ILogger<WinLogicalDiskInfoCollector> logger, IWmiProvider wmiProvider) : base(logger, Constants.MetricCategories.LogicalDisk)
    {
        _wmiProvider = wmiProvider;
    }

    /// <summary>
    /// Returns a map from metric name to items. A metric's list exists only if at least one volume
    /// produced a value for it.
    /// </summary>
    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        var metricItems = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        // A missing config returns an empty dictionary before either WMI query runs.
        LogicalDiskMetricConfig? config = options.ScrapeConfig?.ScrapeLogicalDisk;

        if (config == null)
        {
            return metricItems;
        }

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(config));
        // Both queries run up front on the same connection, so all perf rows are in hand before
        // matching starts.
        IEnumerable<WinLogicalDiskPerfParser.WindowsLogicalDiskPerfInfo> perfInfos =
            WinLogicalDiskPerfParser.Parse(_wmiProvider.GetQueryResult(PerfSelectQuery, connection));

        Logger.LogDebug("Raw result for {Category} metrics in Win32_PerfRawData_PerfDisk_LogicalDisk: {Raw}", Category, JsonSerializer.Serialize(perfInfos));

        IEnumerable<WinLogicalDiskParser.WindowsLogicalDiskInfo> disks =
            WinLogicalDiskParser.Parse(_wmiProvider.GetQueryResult(DiskSelectQuery, connection));

        Logger.LogDebug("Raw result for {Category} metrics in Win32_LogicalDisk: {Raw}", Category, JsonSerializer.Serialize(disks));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        foreach (var diskInfo in disks)
        {
            // Cancellation stops the loop between volumes and returns what has been built so far.
            if (options.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // Volumes need both a name match and a file-system type match, and must hit neither
            // exclude pattern. A blank include pattern matches every volume.
            var matchName = string.IsNullOrWhiteSpace(config.NameMatchRegex) || Regex.IsMatch(diskInfo.Name, config.NameMatchRegex);
            var mismatchName = !string.IsNullOrWhiteSpace(config.NameMismatchRegex) && Regex.IsMatch(diskInfo.Name, config.NameMismatchRegex);

            // Type filters test the FileSystem column; for example, a TypeMatchRegex of ^NTFS$
            // keeps only NTFS volumes.
            var matchType = string.IsNullOrWhiteSpace(config.TypeMatchRegex) || Regex.IsMatch(diskInfo.FileSystem, config.TypeMatchRegex);
            var mismatchType = !string.IsNullOrWhiteSpace(config.TypeMismatchRegex) && Regex.IsMatch(diskInfo.FileSystem, config.TypeMismatchRegex);

            // All four conditions must hold; failing any one of them skips the volume with no
            // items.
            if (matchName && !mismatchName && matchType && !mismatchType)
            {
                // The aggregate name is excluded here, after the filters, with an ordinal
                // case-sensitive check.
                if (string.Equals(diskInfo.Name, "_Total"))
                {
                    continue;
                }

                // Matching uses ordinal string equality on Name, so the perf row must spell the
                // volume exactly as Win32_LogicalDisk does. If names repeat, the first match wins.
                WinLogicalDiskPerfParser.WindowsLogicalDiskPerfInfo speedPerfInfo = perfInfos.FirstOrDefault(x => x.Name == diskInfo.Name);

                // Every item for this volume takes this same dictionary as its Labels, so adding a
                // label to one item would change every item of the volume.
                var tags = new Dictionary<string, string>
                {
                    { "volume", diskInfo.Name}
                };

                // Size and free space are multiplied by 1024 × 1024, so a base of 2,048 gives
                // 2,147,483,648.
                if (speedPerfInfo.PercentFreeSpace_Base is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.Size;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.PercentFreeSpace_Base.Value * 1024d * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                // Free applies the same 1024 × 1024 factor to the raw PercentFreeSpace value
                // without dividing by the base, so it is not turned into a ratio.
                if (speedPerfInfo.PercentFreeSpace is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.Free;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.PercentFreeSpace.Value * 1024d * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });

                }

                // The current queue length is copied unscaled.
                if (speedPerfInfo.CurrentDiskQueueLength is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.RequestsEnq;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.CurrentDiskQueueLength.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                // The average read queue is divided by 10,000,000 and rounded to nine decimals, so
                // a raw 47,000,000 gives 4.7.
                if (speedPerfInfo.AvgDiskReadQueueLength is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.ReadRequestsAvgEnq;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = Math.Round(speedPerfInfo.AvgDiskReadQueueLength.Value / Scale100Ns, 9),
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                // The write queue average uses the same scaling and rounding as the read queue.
                if (speedPerfInfo.AvgDiskWriteQueueLength is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.WriteRequestsAvgEnq;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = Math.Round(speedPerfInfo.AvgDiskWriteQueueLength.Value / Scale100Ns, 9),
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                // Write time is scaled the same way but not rounded, so a raw 15,000,000 gives
                // 1.5.
                if (speedPerfInfo.PercentDiskWriteTime is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.WriteSecondsTotal;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.PercentDiskWriteTime.Value / Scale100Ns,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                // The write and read counts below are copied as raw values with no scaling.
                if (speedPerfInfo.DiskWritesPersec is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.WritesTotal;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.DiskWritesPersec.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }

                if (speedPerfInfo.DiskReadsPersec is not null)
                {
                    const string metricName = Constants.MetricNames.Windows.LogicalDiskMetrics.ReadsTotal;

                    if (!metricItems.ContainsKey(metricName))
                    {
                        metricItems.Add(metricName, new List<MetricItem>());
                    }

                    metricItems[metricName].Add(new MetricItem()
                    {
                        Labels = tags,
                        Value = speedPerfInfo.DiskReadsPersec.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
                }
            }



        }

        // An empty result means there was no config, no volume passed the filters, or cancellation
        // came before the first kept volume.
        return metricItems;
    }
}
