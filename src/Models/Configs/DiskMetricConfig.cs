/*
 * Disk filters read from the JSON keys nameIncludeRegex and nameExcludeRegex; the include pattern
 * ".*" matches any name by default.
 */
using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Models.Configs;

public class DiskMetricConfig : MetricConfigBase
{
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
