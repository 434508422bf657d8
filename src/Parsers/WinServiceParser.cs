/*
 * Turns WMI service objects into WindowsServiceInfo values, one per non-null object, in input
 * order. Every property is read from each object without checking the object's class.
 */
using WmiLight;

namespace Agent.Plugins.WinInfo.Parsers;

public static class WinServiceParser
{
    public static IEnumerable<WindowsServiceInfo> Parse(IEnumerable<WmiObject> instances)
    {
        var parsed = new List<WindowsServiceInfo>(instances.Count());

        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                parsed.Add(new WindowsServiceInfo(instance));
            }
        }

        return parsed;
    }

    public readonly struct WindowsServiceInfo
    {
        public string DisplayName { get; }

        public string Name { get;  }

        public long ProcessId { get; }

        public string State { get; }

        public string StartMode { get; }

        public string? StartName { get; }

        public WindowsServiceInfo(WmiObject instance)
        {
            // Missing text properties become "Undetermined", except StartName, which may stay
            // null.
            DisplayName = instance.GetPropertyValue<string>("DisplayName") ?? "Undetermined";
            Name = instance.GetPropertyValue<string>("Name") ?? "Undetermined";
            // ProcessId is read as an unsigned 32-bit value and widened to long; a service that is
            // not running reports 0.
            ProcessId = instance.GetPropertyValue<uint>("ProcessId");
            State = instance.GetPropertyValue<string>("State") ?? "Undetermined";
            StartMode = instance.GetPropertyValue<string>("StartMode") ?? "Undetermined";
            StartName = instance.GetPropertyValue<string>("StartName");
        }
    }
}
