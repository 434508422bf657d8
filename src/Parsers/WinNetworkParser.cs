/*
 * Reads per-interface network counters from WMI objects into WindowsNetworkInfo values, one per
 * non-null object, keeping the order of the input.
 */
using WmiLight;

namespace Agent.Plugins.WinInfo.Parsers;

public static class WinNetworkParser
{
    public static IEnumerable<WindowsNetworkInfo> Parse(IEnumerable<WmiObject> instances)
    {
        var parsed = new List<WindowsNetworkInfo>(instances.Count());

        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                parsed.Add(new WindowsNetworkInfo(instance));
            }
        }

        return parsed;
    }

    /// <summary>
    /// Unlike the memory and OS parsers, this struct reads all seven properties from each object
    /// without checking the object's class.
    /// </summary>
    public readonly struct WindowsNetworkInfo
    {
        public string? Name { get; }

        public double? PacketsReceivedErrors { get; }

        public double? PacketsReceivedPerSec { get; }

        public double? PacketsOutboundErrors { get; }

        public double? PacketsSentPerSec { get; }

        public double? BytesTotalPerSec { get; }

        public double? CurrentBandwidth { get; }

        public WindowsNetworkInfo(WmiObject instance)
        {
            // A missing name becomes "Undetermined"; each counter is read as an unsigned 64-bit
            // value and widened to double.
            Name = instance.GetPropertyValue<string>("Name") ?? "Undetermined";
            PacketsReceivedErrors = instance.GetPropertyValue<ulong>("PacketsReceivedErrors");
            PacketsReceivedPerSec = instance.GetPropertyValue<ulong>("PacketsReceivedPerSec");
            PacketsOutboundErrors = instance.GetPropertyValue<ulong>("PacketsOutboundErrors");
            PacketsSentPerSec = instance.GetPropertyValue<ulong>("PacketsSentPerSec");
            BytesTotalPerSec = instance.GetPropertyValue<ulong>("BytesTotalPerSec");
            CurrentBandwidth = instance.GetPropertyValue<ulong>("CurrentBandwidth");
        }
    }
}
