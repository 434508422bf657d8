/*
 * Holds one optional settings object per metric category. MetricsHelper.GetMetricCategories
 * collects a category only when its object is present and Enabled, so a null property turns that
 * category off.
 */
namespace Agent.Plugins.WinInfo.Models.Configs;

public class ScrapeConfigWithCategories
{
    public MetricConfigBase? ScrapeCpu { get; set; }

    public MetricConfigBase? ScrapeMemory { get; set; }

    public MetricConfigBase? ScrapeOsInfo { get; set; }

    public NetworkMetricConfig? ScrapeNetwork { get; set; }

    public LogicalDiskMetricConfig? ScrapeLogicalDisk { get; set; }

    public DiskMetricConfig? ScrapeDisk { get; set; }

    public ServiceMetricConfig? ScrapeServices { get; set; }

    public ProcessesMetricConfig? ScrapeProcesses { get; set; }
}
