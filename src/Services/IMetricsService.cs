using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.ServiceOptions;
using System.Collections.Generic;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services
{
    /// <summary>
    /// System metrics service interface.
    /// </summary>
    public interface IMetricsService
    {
        /// <summary>
        /// Сonfigures <see cref="MetricCollectorOptions"/> needed to collect metrics by <see cref="TaskParameters"/>.
        /// </summary>
        /// <param name="taskParameters"><see cref="TaskParameters"/>.</param>
        /// <param name="connection"><see cref="WmiConnection"/>.</param>
        /// <returns><see cref="MetricCollectorOptions"/>.</returns>
        MetricCollectorOptions ConfigureScrapeMetricsByTaskParameters(TaskParameters taskParameters, WmiConnection connection);

        /// <summary>
        /// Gets available collectors for specified metric categories.
        /// </summary>
        /// <param name="metricCategories">Metric categories.</param>
        /// <returns>List of <see cref="ISystemMetricCollector"/>.</returns>
        List<ISystemMetricCollector> GetMetricsCollectors(IEnumerable<string> metricCategories);

        /// <summary>
        /// Builds a metrics string compatible with Prometheus format.
        /// </summary>
        /// <param name="metrics"><see cref="IDictionary{TKey, TValue}"/> - key is metric name, value is <see cref="IList{T}"/>.</param>
        /// <param name="taskParameters"><see cref="TaskParameters"/> for metric string creation.</param>
        /// <returns>String array.</returns>
        List<string> BuildMetricString(IDictionary<string, IList<MetricItem>> metrics, TaskParameters taskParameters);
    }
}
