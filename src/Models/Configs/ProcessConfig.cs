/*
 * One process to watch: its Name plus a command-line pattern read from the JSON key cmdLine.
 */
using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Models.Configs;

public class ProcessConfig
{
    public string Name { get; set; } = string.Empty;

    [JsonProperty("cmdLine")]
    public string CommandLineMatchRegex { get; set; } = string.Empty;
}
