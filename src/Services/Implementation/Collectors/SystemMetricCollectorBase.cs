/*
 * Template for metric collectors. The public GetMetrics calls the subclass's GetMetricsCore, then
 * stamps every returned item with an instance label holding the scraped host's DNS name. It logs
 * how many items were collected. Any exception becomes a logged warning and an empty result, so
 * one failing category does not stop the strategy's loop over the other collectors.
 */
using Agent.Plugins.WinInfo.Configuration;
using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.ServiceOptions;
using Microsoft.Extensions.Logging;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation.Collectors;

/// <summary>
/// Collect meterics base class
/// </summary>
internal abstract class SystemMetricCollectorBase : ISystemMetricCollector
{
	/// <summary>
	/// Category metrics
	/// </summary>
	public string Category { get; }
	/// <summary>
	/// Logger
	/// </summary>
	private readonly ILogger<SystemMetricCollectorBase> _logger;
	protected ILogger<SystemMetricCollectorBase> Logger => _logger;

	protected SystemMetricCollectorBase(ILogger<SystemMetricCollectorBase> logger, string category)
	{
		Category = category;
		_logger = logger;
	}

	/// <summary>
	/// Method for collect metrics by category
	/// </summary>
	public IDictionary<string, IList<MetricItem>> GetMetrics(WmiConnection connection, MetricCollectorOptions options)
	{
		try
		{
			var metrics = GetMetricsCore(connection, options);
			EnrichLabels(options, metrics);

			// Cancellation only adds a warning here; the partial result GetMetricsCore produced is
			// still labelled and returned.
			if (options.CancellationToken.IsCancellationRequested)
				_logger.LogWarning("{Category} metrics: Operation GetMetricsCore was cancelled.", Category);
			_logger.LogInformation("{Category} metrics: Collected {MetricsCount} metrics.",
				Category,
				metrics.Values.Sum(x => x.Count));
			return metrics;
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "{Category} metrics: There was exception while collect metrics. Details: {ErrorMessage}",
				Category,
				ex.Message);
		}
		// Reached only after an exception, so callers get an empty dictionary rather than an
		// exception.
		return new Dictionary<string, IList<MetricItem>>();
	}

	protected abstract IDictionary<string, IList<MetricItem>> GetMetricsCore(
		WmiConnection connection,
		MetricCollectorOptions options);

	private static void EnrichLabels(MetricCollectorOptions options, IDictionary<string, IList<MetricItem>> metrics)
	{
		// Holds a single entry, the instance label, taken from the options built for this scrape.
		var labels = new Dictionary<string, string>
		{
			[Constants.MetricsRequestLabels.InstanceLabelName] = options.DnsHostName
		};

		foreach (var resultKey in metrics.Keys)
		{
			foreach (var label in labels)
			{
				foreach (var metric in metrics[resultKey])
				{
					// TryAdd keeps an instance label a collector already set instead of
					// overwriting it.
					metric.Labels.TryAdd(label.Key, label.Value);
				}
			}
		}
	}
}
