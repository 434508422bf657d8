/*
 * Reads memory figures from WMI objects of three classes into WindowsMemoryInfo values, one per
 * non-null object. Each value carries only the fields its object's class provides and null for the
 * rest, so a caller must merge the values to get every figure.
 */
using WmiLight;

namespace Agent.Plugins.WinInfo.Parsers;

public static class WinMemoryParser
{
    public static IEnumerable<WindowsMemoryInfo> Parse(IEnumerable<WmiObject> instances)
    {
        var parsed = new List<WindowsMemoryInfo>(instances.Count());

        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                parsed.Add(new WindowsMemoryInfo(instance));
            }
        }

        return parsed;
    }

    public readonly struct WindowsMemoryInfo
    {
        public double? FreePhysicalMemory { get; }

        public double? TotalVirtualMemorySize { get; }

        public double? FreeVirtualMemory { get; }

        public double? TransitionFaultsPersec { get; }

        public double? TotalPhysicalMemory { get; }

        /// <summary>
        /// Every property is set to null first, so fields that this object's class does not supply
        /// stay null; an object of any other class yields a value with every field null.
        /// </summary>
        public WindowsMemoryInfo(WmiObject instance)
        {
            FreePhysicalMemory = null;
            TotalVirtualMemorySize = null;
            FreeVirtualMemory = null;

            TransitionFaultsPersec = null;
            TotalPhysicalMemory = null;

            // Class names are compared exactly, including case. These operating-system figures are
            // in kilobytes, whereas TotalPhysicalMemory below is in bytes, and both are stored
            // unconverted.
            if (instance.Class == "Win32_OperatingSystem")
            {
                FreePhysicalMemory = instance.GetPropertyValue<ulong>("FreePhysicalMemory");
                TotalVirtualMemorySize = instance.GetPropertyValue<ulong>("TotalVirtualMemorySize");
                FreeVirtualMemory = instance.GetPropertyValue<ulong>("FreeVirtualMemory");
            }

            if (instance.Class == "Win32_PerfFormattedData_PerfOS_Memory")
            {
                TransitionFaultsPersec = instance.GetPropertyValue<uint>("TransitionFaultsPersec");
            }

            if (instance.Class == "Win32_ComputerSystem")
            {
                TotalPhysicalMemory = instance.GetPropertyValue<ulong>("TotalPhysicalMemory");
            }
        }
    }
}
