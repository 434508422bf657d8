/*
 * Logical-disk filters by name and by type, each with an include and an exclude pattern under its
 * own JSON key; both include patterns default to ".*", which matches anything.
 */
using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Models.Configs;

public class LogicalDiskMetricConfig : MetricConfigBase
{
    [JsonProperty("nameIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    [JsonProperty("nameExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;

    [JsonProperty("typeIncludeRegex")]
    public string TypeMatchRegex { get; set; } = ".*";

    [JsonProperty("typeExcludeRegex")]
    public string TypeMismatchRegex { get; set; } = string.Empty;
}
