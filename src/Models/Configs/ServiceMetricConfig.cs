using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Models.Configs;

/// <summary>
/// Filters services by name. The include pattern matches everything by default.
/// </summary>
public class ServiceMetricConfig : MetricConfigBase
{
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
