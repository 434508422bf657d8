/*
 * Process category settings; Configs defaults to an empty array rather than null.
 */
namespace Agent.Plugins.WinInfo.Models.Configs;

public class ProcessesMetricConfig : MetricConfigBase
{
    public IEnumerable<ProcessConfig> Configs { get; set; } = Array.Empty<ProcessConfig>();
}
