/*
 * Reports one info-style metric describing the operating system. Caption and version come from
 * Win32_OperatingSystem, and host name, domain and workgroup come from Win32_ComputerSystem.
 * WinOsParser.Parse handles the first row of each query. The value of the metric is always 1, so
 * all of its information travels in labels. A missing ScrapeOsInfo section returns an empty
 * dictionary before any query runs.
 */
using System.Text.Json;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Parsers;
using Microsoft.Extensions.Logging;
using WmiLight;
using Agent.Plugins.WinInfo.ServiceOptions;

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

/// <summary>
/// Сборщик информации о ОС. 
/// </summary>
internal sealed class WinOsInfoCollector : SystemMetricCollectorBase
{
    private const string OperatingSystemQuery = 
        "SELECT \n" +
        "    Caption, Version\n" +
        "FROM Win32_OperatingSystem";
    
    private const string ComputerSystemSelectQuery = 
        "SELECT \n" +
        "    DNSHostname, Domain, Workgroup\n" +
        "FROM Win32_ComputerSystem";
    
    private readonly IWmiProvider _wmiProvider;
    
    public WinOsInfoCollector(ILogger<WinOsInfoCollector> logger, IWmiProvider wmiProvider)
        : base(logger, Constants.MetricCategories.Os)
    {
        _wmiProvider = wmiProvider;
    }
    
    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(WmiConnection connection, MetricCollectorOptions options)
    {
        Dictionary<string, IList<MetricItem>> metric = new();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);
        
        var osConfig = options.ScrapeConfig?.ScrapeOsInfo;
        if (osConfig == null)
            return metric;
        
        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(osConfig));
        
        // os system parse
        var osResults = _wmiProvider.GetQueryResult(OperatingSystemQuery, connection);
        // First() throws InvalidOperationException when the query returns no rows, and any rows
        // after the first are ignored.
        var windowsOsInformation = WinOsParser.Parse(osResults.First());
        Logger.LogDebug("Raw result for {Category} metrics in Win32_OperatingSystem: {Raw}", Category, JsonSerializer.Serialize(windowsOsInformation));

        // computer system parse
        var computerResults = _wmiProvider.GetQueryResult(ComputerSystemSelectQuery, connection);
        var windowsComputerSystem = WinOsParser.Parse(computerResults.First());
        Logger.LogDebug("Raw result for {Category} metrics in Win32_ComputerSystem: {Raw}", Category, JsonSerializer.Serialize(windowsComputerSystem));
        
        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        // По умолчанию берем только DNSHostname
        var fqdnDomain = windowsComputerSystem.DNSHostName;
                
        // Если FQDN в домене совпадает с рабочей группой, то агент в рабочей группе, а не в домене. Не собираем FQDN
        if (!(windowsComputerSystem.Workgroup != null && windowsComputerSystem.Domain == windowsComputerSystem.Workgroup))
        {
            // For example, host "srv01" with Domain "corp.local" and a null Workgroup gives
            // "srv01.corp.local". Interpolation renders null parts as empty text, so the result of
            // this branch is never null.
            fqdnDomain = $"{windowsComputerSystem.DNSHostName}.{windowsComputerSystem.Domain}";
        }
        
        // Each null source value is replaced with "Undetermined", so all five label keys are
        // always present on the item.
        Dictionary<string, string> labels = new()
        {
            { "product", windowsOsInformation.Caption ?? "Undetermined" },
            { "version", windowsOsInformation.Version?.ToString() ?? "Undetermined" },
            { "domain", windowsComputerSystem.Domain ?? "Undetermined" },
            { "hostname", windowsComputerSystem.DNSHostName ?? "Undetermined" },
            { "fqdn", fqdnDomain ?? "Undetermined" }
        };
        
        if (!metric.ContainsKey(Constants.MetricNames.Windows.OsMetrics.Info))
            metric.Add(Constants.MetricNames.Windows.OsMetrics.Info, new List<MetricItem>());

        // The value is a constant 1, so the labels above carry everything this item reports.
        metric[Constants.MetricNames.Windows.OsMetrics.Info].Add(
            new MetricItem
            {
                Labels = labels, 
                Value = 1,
                DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
            });
        
        return metric;
    }
}
