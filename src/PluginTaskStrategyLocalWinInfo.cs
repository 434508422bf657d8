/*
 * Runs one scrape of the agent's own machine over a WmiConnection built with no arguments. Task
 * variables are converted and checked, and a cancellation token is attached to the parameters.
 * Collector options are then built from the connection, and each collector matching the requested
 * categories is queried. Its items are rendered into text lines under a single result key. The
 * token must be set before the options are built, because ConfigureScrapeMetricsByTaskParameters
 * copies it into the options that the collectors check.
 */
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Helpers;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Services;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;
using WmiLight;

namespace Agent.Plugins.WinInfo;

/// <summary>
/// Prometheus exporter like metrics collector. Collect local machine metrics.
/// </summary>
public sealed class PluginTaskStrategyLocalWinInfo : IPluginTaskStrategy
{
    private readonly IMetricsService _metricsService;
    private readonly ILogger<PluginTaskStrategyLocalWinInfo> _logger;
    private readonly ITaskParametersValidationService _taskParametersValidation;

    public PluginTaskStrategyLocalWinInfo(IMetricsService metricsService,
        ILogger<PluginTaskStrategyLocalWinInfo> logger,
        ITaskParametersValidationService taskParametersValidation)
    {
        _metricsService = metricsService;
        _logger = logger;
        _taskParametersValidation = taskParametersValidation;
    }

    /// <summary>
    /// Run 
    /// </summary>
    public async Task<IDictionary<string, object>> Run(IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken)
    {
        var taskParameters = variables.ToObject<TaskParameters>();
        _taskParametersValidation.ValidateConvertaionToTaskParameters(taskParameters, variables);
        taskParameters.SyncUuid = Guid.NewGuid();
        
        // The returned source's token is stored on the parameters so collectors see both the
        // caller's cancellation and the scrape timeout; the source is disposed when Run returns.
        using var scrapeTimeoutCts = MetricsHelper.GetCancellationTokenSourceWithScrapeTimeout(taskParameters.ScrapeTimeout, cancellationToken);
        var ct = scrapeTimeoutCts.Token;
        taskParameters.CancellationToken = ct;
        _logger.LogDebug("Create connection.");
        
        using var connection = new WmiConnection();
        // The options carry the DNS host name read over this connection, the token set above, and
        // the scrape config. A missing scrape config is first replaced with one that enables six
        // categories.
        var options = _metricsService.ConfigureScrapeMetricsByTaskParameters(taskParameters, connection);
        // Validation runs after defaulting, so only a config that is supplied but has every
        // category null is rejected here.
        _taskParametersValidation.ValidateScrapeConfig(options.ScrapeConfig);

        var metricCategories = MetricsHelper.GetMetricCategories(taskParameters);
        _logger.LogDebug("Get metrics categories: {MetricCategories}", string.Join(", ", metricCategories));
        var metricCollectors = _metricsService.GetMetricsCollectors(metricCategories);
        // When there are no categories or no matching collector, the result is an empty
        // dictionary, and the formatted result key is never produced.
        if (metricCollectors == null || !metricCollectors.Any())
            return new Dictionary<string, object>();

        var metricsValues = new Dictionary<string, List<string>> { [Constants.ResultMetricsKey] = new() };
        foreach (var metricCollector in metricCollectors)
        {
            // Cancellation is checked only between collectors, so a collector already running is
            // not stopped. Lines gathered before the break are still returned.
            if (ct.IsCancellationRequested)
                break;

            var metrics = metricCollector.GetMetrics(connection, options);
            metricsValues[Constants.ResultMetricsKey].AddRange(_metricsService.BuildMetricString(metrics, taskParameters));
        }

        _logger.LogInformation("Metrics count: {Count}", metricsValues.Values.Sum(x => x.Count));
        // All the work above is synchronous; the await only wraps the finished dictionary.
        return await Task.FromResult(MetricsHelper.GetFormattedDictionary(metricsValues));
    }
}
