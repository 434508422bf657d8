/*
 * Reports Windows service metrics from a single Win32_Service query, filtered by the include and
 * exclude name regexes in the services section of the scrape config. Each selected service adds an
 * info item with value 1, one state item per entry of _states and one start-mode item per entry of
 * _startModes. Only the entry equal to the service's current value, ignoring case, gets 1; the
 * rest get 0. A selected service therefore adds 1 + 8 + 5 = 14 items, grouped in a map keyed by
 * metric name. With no services section the map comes back empty before WMI is queried, and a
 * cancellation returns what was built so far.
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

internal sealed class WinServiceCollector : SystemMetricCollectorBase
{
    /// <summary>
    /// Value written for the state or start mode that matches; all others get 0.
    /// </summary>
    private const int ServiceStateNormalized = 1;
    private const string ServicesSelectQuery = @"SELECT
    DisplayName, Name, ProcessId, State, StartMode, StartName
FROM Win32_Service";

    /// <summary>
    ///     <a href="https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-service">Win32_Service class</a>.
    /// </summary>
    private static readonly string[] _states =
    [
        "stopped", "start pending", "stop pending", "running", "continue pending", "pause pending", "paused", "unknown"
    ];

    /// <summary>
    /// Definition of services start mode:
    /// <a href="https://learn.microsoft.com/en-us/dotnet/api/system.serviceprocess.serviceinstaller.starttype">StartType Enum</a>,
    /// and also:
    /// <a href="https://learn.microsoft.com/en-us/windows/win32/cimwin32prov/win32-service">Win32_Service class</a>,
    /// <a href="https://raw.githubusercontent.com/prometheus-community/windows_exporter/8bd9eab27480e0f53d7b966d243659b160568af5/collector/service.go#L63">service.go#L63</a>.
    /// </summary>
    private static readonly string[] _startModes =
    [
        "boot", "system", "auto", "manual", "disabled"
    ];

    private readonly IWmiProvider _wmiProvider;

    public WinServiceCollector(
        ILogger<WinServiceCollector> logger,
        IWmiProvider wmiProvider) : base(logger, Constants.MetricCategories.Service)
    {
        _wmiProvider = wmiProvider;
    }

    protected override IDictionary<string, IList<MetricItem>> GetMetricsCore(
        WmiConnection connection,
        MetricCollectorOptions options)
    {
        var metricsMap = new Dictionary<string, IList<MetricItem>>();

        Logger.LogDebug("Start retrieve {Category} metrics", Category);

        var servicesConfig = options.ScrapeConfig?.ScrapeServices;
        // Services need no list of entries: a present section with both regexes empty reports
        // every service.
        if (servicesConfig is null)
        {
            return metricsMap;
        }

        Logger.LogDebug("Config: {Config}", JsonSerializer.Serialize(servicesConfig));

        // All services are fetched, and filtering happens in memory.
        var instances = _wmiProvider.GetQueryResult(ServicesSelectQuery, connection);
        var serviceInfos = WinServiceParser.Parse(instances);
        Logger.LogDebug("Raw result for {Category} metrics: {Raw}", Category, JsonSerializer.Serialize(serviceInfos));

        Logger.LogDebug("Parsing result for {Category} metrics", Category);

        foreach (var serviceInfo in serviceInfos)
        {
            if (options.CancellationToken.IsCancellationRequested)
            {
                break;
            }

            // An empty match regex selects every service; an empty mismatch regex excludes none.
            var nameMatch = string.IsNullOrWhiteSpace(servicesConfig.NameMatchRegex) || Regex.IsMatch(serviceInfo.Name, servicesConfig.NameMatchRegex);
            // An exclusion match wins over an inclusion match, and a whitespace-only pattern
            // counts as empty.
            var nameMismatch = !string.IsNullOrWhiteSpace(servicesConfig.NameMismatchRegex) && Regex.IsMatch(serviceInfo.Name, servicesConfig.NameMismatchRegex);

            if (nameMatch && !nameMismatch)
            {
                // The name label is lowercased, so "Spooler" becomes "spooler", and it is shared
                // by the info, state and start-mode items of this service.
                var defaultLabels = new Dictionary<string, string>
                {
                    ["name"] = serviceInfo.Name.ToLower()
                };

                // The info item always has value 1 and a pid label; user is added only when
                // StartName is non-empty.
                var infoMetricItem = new MetricItem
                {
                    Labels = new Dictionary<string, string>()
                {
                    { "pid", serviceInfo.ProcessId.ToString() }
                },
                    Value = 1,
                    DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                };

                if (!string.IsNullOrEmpty(serviceInfo.StartName))
                {
                    var user = serviceInfo.StartName;
                    // Backslashes are doubled, so DOMAIN\svc becomes DOMAIN\\svc in the label.
                    if (serviceInfo.StartName.Contains('\\'))
                    {
                        user = serviceInfo.StartName.Replace("\\", "\\\\");
                    }

                    infoMetricItem.Labels.Add("user", user);
                }

                // Double quotes are escaped with a backslash: My "Agent" becomes My \"Agent\".
                infoMetricItem.Labels.Add("dispname", serviceInfo.DisplayName.Contains('"') ? serviceInfo.DisplayName.Replace("\"", "\\\"") : serviceInfo.DisplayName);

                // TryAdd adds the lowercased name and leaves keys already present as they are.
                foreach (KeyValuePair<string, string> label in defaultLabels)
                {
                    infoMetricItem.Labels.TryAdd(label.Key, label.Value);
                }

                // Lists are created on first use, so with no selected service the map has no
                // service keys at all.
                if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ServiceMetrics.Info))
                {
                    metricsMap.Add(Constants.MetricNames.Windows.ServiceMetrics.Info, new List<MetricItem>());
                }

                metricsMap[Constants.MetricNames.Windows.ServiceMetrics.Info].Add(infoMetricItem);

                // For a State of "Running", the item labeled running gets 1 and the other seven
                // get 0. A state missing from the list leaves all eight at 0.
                foreach (var state in _states)
                {
                    var isCurrentState = string.Equals(state, serviceInfo.State, StringComparison.OrdinalIgnoreCase);

                    var stateMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string>() { { "state", state } },
                        Value = isCurrentState ? ServiceStateNormalized : 0,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (var label in defaultLabels)
                    {
                        stateMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ServiceMetrics.State))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ServiceMetrics.State, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ServiceMetrics.State].Add(stateMetricItem);
                }

                // Matching ignores case, so a StartMode of "Auto" sets the auto item to 1 and the
                // other four to 0.
                foreach (var mode in _startModes)
                {
                    var isCurrentMode = string.Equals(mode, serviceInfo.StartMode, StringComparison.OrdinalIgnoreCase);

                    var startModeMetricItem = new MetricItem
                    {
                        Labels = new Dictionary<string, string>()
                    {
                        { "start_mode", mode }
                    },
                        Value = isCurrentMode ? ServiceStateNormalized : 0,
                        DateTimeUnixMilliseconds = options.DateTimeUnixMilliseconds
                    };

                    foreach (var label in defaultLabels)
                    {
                        startModeMetricItem.Labels.TryAdd(label.Key, label.Value);
                    }

                    if (!metricsMap.ContainsKey(Constants.MetricNames.Windows.ServiceMetrics.StartMode))
                    {
                        metricsMap.Add(Constants.MetricNames.Windows.ServiceMetrics.StartMode, new List<MetricItem>());
                    }

                    metricsMap[Constants.MetricNames.Windows.ServiceMetrics.StartMode].Add(startModeMetricItem);
                }
            }
        }

        // Returns the map, which is partial if the loop broke on cancellation.
        return metricsMap;
    }
}
