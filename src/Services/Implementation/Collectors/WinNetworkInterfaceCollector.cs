/*
 * Collects per-adapter network metrics from one WMI query on
 * Win32_PerfFormattedData_Tcpip_NetworkInterface, which WinNetworkParser.Parse turns into one
 * record per returned row. Rows are filtered by the include and exclude name regexes from the
 * network scrape config. Each kept adapter gets its own label dictionary holding its name under
 * "nic". Every non-null counter becomes a MetricItem under its metric name, stamped with the
 * timestamp from options. A missing ScrapeNetwork section returns an empty dictionary without
 * querying, and cancellation stops the loop and returns the items gathered so far.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Parsers;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

/// <summary>
/// Сборщик сетевых интерфейсов. 
/// </summary>
internal sealed class WinNetworkInterfaceCollector : SystemMetricCollectorBase
{
    private const string NetworkSelectQuery =
        "SELECT \n" +
        "    Name, \n" +
        "    PacketsReceivedErrors, \n" +
        "    PacketsReceivedPerSec, \n" +
        "    PacketsOutboundErrors,\n" +
        "    PacketsSentPerSec, \n" +
        "    BytesTotalPerSec, \n" +
        "    CurrentBandwidth\n" +
        "FROM Win32_PerfFormattedData_Tcpip_NetworkInterface";
    
    private readonly IWmiProvider _wmiProvider;
    
    public WinNetworkInterfaceCollector(ILogger<WinNetworkInterfaceCollector> logger, IWmiProvider wmiProvider)
        : base(logger, Constants.MetricCategories.Network)
    {
        _wmiProvider = wmiProvider;
    }

    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        Dictionary<string, IList<MetricItem>> metric = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);
        
        var networkConfig = options.ScrapeConfig?.ScrapeNetwork;
        // No network section in the scrape config means network collection is skipped for this
        // scrape.
        if (networkConfig == null)
            return metric;
        
        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(networkConfig));

        var queryResult = _wmiProvider.GetQueryResult(NetworkSelectQuery, connection);
        var windowsNetworkInfoList = WinNetworkParser.Parse(queryResult);
        
        // This logs the parsed records, not the raw query rows as the memory collector does.
        Logger.LogDebug(
            "Raw result for {Category} metrics: {Raw}",
            Category,
            JsonSerializer.Serialize(windowsNetworkInfoList));
        
        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        foreach (var windowsNetworkInfo in windowsNetworkInfoList)
        {
            if (options.CancellationToken.IsCancellationRequested)
                break;
            
            // An adapter is kept when NameMatchRegex matches. An empty or whitespace pattern sets
            // no filter, so every adapter is kept.
            var isNameMatch = 
                String.IsNullOrWhiteSpace(networkConfig.NameMatchRegex) || 
                Regex.IsMatch(windowsNetworkInfo.Name, networkConfig.NameMatchRegex);
            
            // An adapter is dropped when NameMismatchRegex is non-blank and matches its name, and
            // this exclusion wins over a match. For example, include "^Intel" with exclude
            // "Virtual" keeps "Intel Ethernet" but drops "Intel Virtual Adapter". An invalid
            // pattern makes Regex.IsMatch throw, and the exception leaves this method at the first
            // adapter tested.
            var isNameMismatch = 
                !String.IsNullOrWhiteSpace(networkConfig.NameMismatchRegex) && 
                Regex.IsMatch(windowsNetworkInfo.Name, networkConfig.NameMismatchRegex);
            
            if (!isNameMatch || isNameMismatch)
                continue;
            
            // A new dictionary is built for each adapter, so items from different adapters are
            // told apart by the "nic" label. All items of one adapter share this instance.
            Dictionary<string, string> labels = new()
            {
                { "nic", windowsNetworkInfo.Name }
            };
            
            // A counter is added only when the parser set it. The list under a metric name is
            // created on first use and then receives one item per kept adapter that has the value.
            if (windowsNetworkInfo.PacketsReceivedErrors != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.PacketsReceivedErrors))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.PacketsReceivedErrors, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.PacketsReceivedErrors].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsNetworkInfo.PacketsReceivedErrors.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            // Per-second values and error counts are emitted exactly as WMI formatted them,
            // without scaling.
            if (windowsNetworkInfo.PacketsReceivedPerSec != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.PacketsReceived))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.PacketsReceived, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.PacketsReceived].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsNetworkInfo.PacketsReceivedPerSec.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsNetworkInfo.PacketsOutboundErrors != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.PacketsOutboundErrors))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.PacketsOutboundErrors, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.PacketsOutboundErrors].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsNetworkInfo.PacketsOutboundErrors.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsNetworkInfo.PacketsSentPerSec != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.PacketsSent))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.PacketsSent, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.PacketsSent].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsNetworkInfo.PacketsSentPerSec.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsNetworkInfo.BytesTotalPerSec != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.Bytes))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.Bytes, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.Bytes].Add(
                    new MetricItem
                    {
                        Labels = labels,
                        Value = windowsNetworkInfo.BytesTotalPerSec.Value,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
            
            if (windowsNetworkInfo.CurrentBandwidth != null)
            {
                if (!metric.ContainsKey(Constants.MetricNames.Windows.NetworkMetrics.BandwidthBytes))
                    metric.Add(Constants.MetricNames.Windows.NetworkMetrics.BandwidthBytes, new List<MetricItem>());

                metric[Constants.MetricNames.Windows.NetworkMetrics.BandwidthBytes].Add(
                    new MetricItem
                    {
                        Labels = labels, 
                        Value = windowsNetworkInfo.CurrentBandwidth.Value / 8d,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    });
            }
        }
        
        return metric;
    }
}
