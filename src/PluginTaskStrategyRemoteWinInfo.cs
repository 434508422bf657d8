/*
 * Runs one scrape of a machine named in the task's WmiConfig. The machine may be remote. Variables
 * are converted and checked, a cancellation token is attached, and the WMI settings are validated
 * and turned into a connection path with credentials. After that, options, category selection and
 * collector output follow the same path as the local strategy. The token must be on the parameters
 * before the options are built, since the options copy it. WmiConfig must pass validation before
 * the connection is constructed.
 */
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Helpers;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Services;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Extensions;
using WmiLight;

namespace Agent.Plugins.WinInfo;

/// <summary>
/// Prometheus exporter like metrics collector. Collect local and remote machine metrics by WMI.
/// </summary>
public sealed class PluginTaskStrategyRemoteWinInfo : IPluginTaskStrategy
{
    private readonly ITaskParametersValidationService _taskParametersValidation;
    private readonly IMetricsService _metricsService;
    private readonly ILogger<PluginTaskStrategyRemoteWinInfo> _logger;

    public PluginTaskStrategyRemoteWinInfo(ITaskParametersValidationService taskParametersValidation,
        IMetricsService metricsService,
        ILogger<PluginTaskStrategyRemoteWinInfo> logger)
    {
        _taskParametersValidation = taskParametersValidation;
        _metricsService = metricsService;
        _logger = logger;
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

        using var scrapeTimeoutCts = MetricsHelper.GetCancellationTokenSourceWithScrapeTimeout(taskParameters.ScrapeTimeout, cancellationToken);
        var ct = scrapeTimeoutCts.Token;
        taskParameters.CancellationToken = ct;
        _logger.LogDebug("Create connection.");

        // A null config, or an empty host, user name or password, throws a ValidationException
        // here, before any WmiConnection exists.
        _taskParametersValidation.ValidateWmiConfig(taskParameters.WmiConfig);
        var connectionSettings = WmiConnectionHelper.BuildWmiConnectionPath(taskParameters.WmiConfig);
        // The path, credentials and options come back from the helper as one tuple. The connection
        // is disposed when Run returns.
        using var connection = new WmiConnection(connectionSettings.path, connectionSettings.credentials, connectionSettings.options);

        // The host name is read over this connection, so the instance label added to every item
        // names the target machine, not the agent.
        var scrapeOptions = _metricsService.ConfigureScrapeMetricsByTaskParameters(taskParameters, connection);
        // A scrape config that is null gets six default categories first, so only an explicit
        // config with every category null fails here.
        _taskParametersValidation.ValidateScrapeConfig(scrapeOptions.ScrapeConfig);

        var metricCategories = MetricsHelper.GetMetricCategories(taskParameters);
        _logger.LogDebug("Get metrics categories: {MetricCategories}", string.Join(", ", metricCategories));

        var metricCollectors = _metricsService.GetMetricsCollectors(metricCategories);
        // With no categories requested, or none matching a registered collector, an empty
        // dictionary is returned.
        if (metricCollectors == null || !metricCollectors.Any())
            return new Dictionary<string, object>();

        var metricsValues = new Dictionary<string, List<string>> { [Constants.ResultMetricsKey] = new() };
        foreach (var metricCollector in metricCollectors)
        {
            // This is checked only between collectors. Results already gathered are kept and
            // returned.
            if (ct.IsCancellationRequested)
                break;

            var metrics = metricCollector.GetMetrics(connection, scrapeOptions);
            metricsValues[Constants.ResultMetricsKey].AddRange(_metricsService.BuildMetricString(metrics, taskParameters));
        }

        _logger.LogInformation("Metrics count: {Count}", metricsValues.Values.Sum(x => x.Count));
        // The method finishes synchronously; Task.FromResult only satisfies the async signature.
        return await Task.FromResult(MetricsHelper.GetFormattedDictionary(metricsValues));
    }
}
