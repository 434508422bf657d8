/*
 * Links task parameters to collectors. It builds the per-scrape collector options, selects the
 * collectors whose Category was requested, and renders collected items as text lines of the form
 * name{label="value", ...} value timestamp, each ending in a newline.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.ServiceOptions;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation;

public class MetricsService : IMetricsService
{
    /// <summary>
    /// Every registered collector; GetMetricsCollectors filters these per run by Category.
    /// </summary>
    private readonly IEnumerable<ISystemMetricCollector> _collectors;
    private readonly IHostNameProvider _hostNameProvider;

    public MetricsService(IEnumerable<ISystemMetricCollector> collectors, IHostNameProvider hostNameProvider)
    {
        _collectors = collectors;
        _hostNameProvider = hostNameProvider;
    }

    public MetricCollectorOptions ConfigureScrapeMetricsByTaskParameters(TaskParameters taskParameters,
        WmiConnection connection)
    {
        var options = new MetricCollectorOptions
        {
            DnsHostName = _hostNameProvider.Get(connection),
            ScrapeConfig = new ScrapeConfigWithCategories(),
            CancellationToken = taskParameters.CancellationToken
        };

        // The default enables CPU, memory, network, disk, logical disk and OS info, leaving
        // processes and services off. It is written back onto the task parameters as well as into
        // the options.
        if (taskParameters.ScrapeConfig == null)
            taskParameters.ScrapeConfig = new()
            {
                ScrapeCpu = new(),
                ScrapeMemory = new(),
                ScrapeNetwork = new(),
                ScrapeDisk = new(),
                ScrapeLogicalDisk = new(),
                ScrapeOsInfo = new(),
            };

        options.ScrapeConfig = taskParameters.ScrapeConfig;
        return options;
    }

    public List<string> BuildMetricString(IDictionary<string, IList<MetricItem>> metrics,
        TaskParameters taskParameters)
    {
        var metricStrings = new List<string>();

        foreach (var group in metrics)
        {
            foreach (var metric in group.Value)
            {
                var sb = new StringBuilder();
                sb.Append(group.Key);
                sb.Append("{");

                foreach (var label in metric.Labels)
                {
                    sb.Append($"{label.Key}=\"{label.Value}\"");
                    sb.Append(", ");
                }

                // Task labels come after the item's own labels, and ConfigItemId comes last when
                // present.
                foreach (var label in taskParameters.Labels)
                {
                    sb.Append($"{label.Key}=\"{label.Value}\"");
                    sb.Append(", ");
                }

                if (taskParameters.ConfigItemId.HasValue)
                {
                    sb.Append($"{Constants.MetricsRequestLabels.ConfigItemIdLabelName}=\"{taskParameters.ConfigItemId}\"");
                    sb.Append(", ");
                }

                // Removes the ", " left after the last label. Items coming through
                // SystemMetricCollectorBase always carry the instance label, so a separator is
                // present.
                sb.Remove(sb.Length - 2, 2);
                sb.Append("}");
                // Example: key K, item label a=1 and task label b=2 give K{a="1", b="2"} followed
                // by the value, the Unix milliseconds and a newline.
                sb.AppendLine($" {metric.Value} {metric.DateTimeUnixMilliseconds}");
                metricStrings.Add(sb.ToString());
            }
        }

        return metricStrings;
    }

    public List<ISystemMetricCollector>? GetMetricsCollectors(IEnumerable<string>? metricCategories)
    {
        // Null or empty categories return null, which the strategies treat as nothing to collect.
        // Category names with no matching collector are simply dropped.
        return metricCategories == null || !metricCategories.Any()
            ? null
            : _collectors.Where(x => metricCategories.Contains(x.Category)).ToList();
    }
}
