namespace Agent.Plugins.WinInfo.Models;

/// <summary>
/// One metric sample carrying its labels and a Unix timestamp in milliseconds.
/// </summary>
public class MetricItem
{
    public double Value { get; set; }

    public Dictionary<string, string> Labels { get; set; } = new();

    public long DateTimeUnixMilliseconds { get; set; }
}
