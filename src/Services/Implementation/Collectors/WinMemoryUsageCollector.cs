/*
 * Collects memory metrics from WMI. It runs three queries on the given connection and concatenates
 * their rows into one list. That list goes to WinMemoryParser.Parse, and each parsed record is
 * turned into MetricItem entries keyed by metric name. Every item carries the same timestamp from
 * options and one shared label dictionary built from the memory scrape config. A missing
 * ScrapeMemory section returns an empty dictionary before any query runs. A cancellation request
 * stops the loop and returns whatever was gathered so far.
 */
using System.Text.Json;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Parsers;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

/// <summary>
/// Сборщик метрик памяти. 
/// </summary>
internal sealed class WinMemoryUsageCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// Win32_OperatingSystem reports these three values in kilobytes, which is why the loop below
    /// multiplies each of them by 1024.
    /// </summary>
    private const string OsMemorySelectQuery = 
        "SELECT\n" +
        "    FreePhysicalMemory, TotalVirtualMemorySize, FreeVirtualMemory\n" +
        "FROM Win32_OperatingSystem";
    
    private const string MemMemorySelectQuery = 
        "SELECT\n" +
        "    TransitionFaultsPersec\n" +
        "FROM Win32_PerfFormattedData_PerfOS_Memory";
    
    /// <summary>
    /// TotalPhysicalMemory in Win32_ComputerSystem is already in bytes, so the loop emits it
    /// without scaling.
    /// </summary>
    private const string CsMemorySelectQuery = 
        "SELECT\n" +
        "    TotalPhysicalMemory\n" +
        "FROM Win32_ComputerSystem";
    
    private readonly IWmiProvider _wmiProvider;
    
    public WinMemoryUsageCollector(ILogger<WinMemoryUsageCollector> logger, IWmiProvider wmiProvider)
        : base(logger, Constants.MetricCategories.Memory)
    {
        _wmiProvider = wmiProvider;
    }
    
    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        Dictionary<string, IList<MetricItem>> metric = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        var memoryConfig = options.ScrapeConfig?.ScrapeMemory;
        // No memory section in the scrape config means memory is not collected for this scrape;
        // the empty dictionary returned here adds no metrics.
        if (memoryConfig == null)
            return metric;
        
        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(memoryConfig));
        
        var osMemoryQueryResult = _wmiProvider.GetQueryResult(OsMemorySelectQuery, connection);
        var memMemoryQueryResult = _wmiProvider.GetQueryResult(MemMemorySelectQuery, connection);
        var csMemoryQueryResult = _wmiProvider.GetQueryResult(CsMemorySelectQuery, connection);
        
        // Rows from all three queries are merged into one list so the parser sees them together,
        // in order: OS rows, then memory performance rows, then computer system rows.
        var wmiResult = osMemoryQueryResult
            .Concat(memMemoryQueryResult)
            .Concat(csMemoryQueryResult)
            .ToList();
        
        var windowsMemoryInfoList = WinMemoryParser.Parse(wmiResult);
        
        Logger.LogDebug(
            "Raw result for {Category} metrics: {Raw}",
            Category,
            JsonSerializer.Serialize(wmiResult));
        
        // A single dictionary instance is attached to every item produced below, so changing the
        // labels of one item changes them for all. A label whose config value is null or empty is
        // left out rather than sent blank.
        Dictionary<string, string> labels = new();
        if (!String.IsNullOrEmpty(memoryConfig.ConfigItemComponent))
            labels.Add(Constants.MetricsRequestLabels.ConfigItemComponent, memoryConfig.ConfigItemComponent);
        if (!String.IsNullOrEmpty(memoryConfig.ConfigItemComponentSlot))
            labels.Add(Constants.MetricsRequestLabels.ConfigItemComponentSlot, memoryConfig.ConfigItemComponentSlot);
        
        Logger.LogDebug("Parsing result for {Category} metrics", Category);
        foreach (var windowsMemoryInfo in windowsMemoryInfoList)
        {
            // Cancellation is checked once per parsed record, and the metrics already added are
            // still returned.
            if (options.CancellationToken.IsCancellationRequested)
                break;

            // Each field is emitted only when the parser set it, so a record lacking a value adds
            // nothing under that name. The list for a name is created on first use and then
            // appended to, so several records yield several items under one key.
            if (windowsMemoryInfo.FreePhysicalMemory != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.MemoryMetrics.PhysicalMemoryFree))
                    metric.Add(Constants.MetricNames.Windows.MemoryMetrics.PhysicalMemoryFree, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.MemoryMetrics.PhysicalMemoryFree].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsMemoryInfo.FreePhysicalMemory.Value * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsMemoryInfo.TotalPhysicalMemory != null)
            {
            
                if (!metric.ContainsKey(Constants.MetricNames.Windows.MemoryMetrics.TotalPhysicalMemory))
                    metric.Add(Constants.MetricNames.Windows.MemoryMetrics.TotalPhysicalMemory, new List<MetricItem>());
                
                metric[Constants.MetricNames.Windows.MemoryMetrics.TotalPhysicalMemory].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsMemoryInfo.TotalPhysicalMemory.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsMemoryInfo.FreeVirtualMemory != null)
            {
            
                if (!metric.ContainsKey(Constants.MetricNames.Windows.MemoryMetrics.VirtualMemoryFree))
                    metric.Add(Constants.MetricNames.Windows.MemoryMetrics.VirtualMemoryFree, new List<MetricItem>());
                
                metric[Constants.MetricNames.Windows.MemoryMetrics.VirtualMemoryFree].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsMemoryInfo.FreeVirtualMemory.Value * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsMemoryInfo.TotalVirtualMemorySize != null)
            {
            
                if (!metric.ContainsKey(Constants.MetricNames.Windows.MemoryMetrics.VirtualMemory))
                    metric.Add(Constants.MetricNames.Windows.MemoryMetrics.VirtualMemory, new List<MetricItem>());
                
                metric[Constants.MetricNames.Windows.MemoryMetrics.VirtualMemory].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsMemoryInfo.TotalVirtualMemorySize.Value * 1024d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
        }
        
        return metric;
    }
}
