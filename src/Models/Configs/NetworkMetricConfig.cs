/*
 * Network-interface filters; the JSON keys nicIncludeRegex and nicExcludeRegex map to the name
 * patterns, and ".*" includes every interface.
 */
using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Models.Configs;

public class NetworkMetricConfig : MetricConfigBase
{
    [JsonProperty("nicIncludeRegex")]
    public string NameMatchRegex { get; set; } = ".*";

    [JsonProperty("nicExcludeRegex")]
    public string NameMismatchRegex { get; set; } = string.Empty;
}
