using Agent.Plugins.WinInfo.Models;
using Agent.Plugins.WinInfo.ServiceOptions;
using System.Collections.Generic;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services
{
    /// <summary>
    /// System metrics collector for defined category.
    /// </summary>
    public interface ISystemMetricCollector
    {
        /// <summary>
        /// Metric category.
        /// </summary>
        public string Category { get; }

        /// <summary>
        /// Gets the system metric data.
        /// </summary>
        /// <param name="connection"><see cref="WmiConnection"/>.</param>
        /// <param name="options"><see cref="MetricCollectorOptions"/>.</param>
        /// <returns><see cref="IDictionary{TKey, TValue}"/> - key is metric name, value is <see cref="IList{T}"/>.</returns>
        IDictionary<string, IList<MetricItem>> GetMetrics(WmiConnection connection, MetricCollectorOptions options);
    }    
}
