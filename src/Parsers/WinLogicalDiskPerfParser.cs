/*
 * Converts WMI objects from the logical-disk performance query into WindowsLogicalDiskPerfInfo
 * values. Parse uses the same two-pass pattern as the other parsers: one pass counts to size the
 * list, and the second skips null entries and builds one struct per object.
 */
using WmiLight;

#pragma warning disable CA1051 // Do not declare visible instance fields
#pragma warning disable S1104 // Fields should not have public accessibility
#pragma warning disable S3898 // Value types should implement "IEquatable<T>"

namespace Agent.Plugins.WinInfo.Parsers;

public static class WinLogicalDiskPerfParser
{
    public static IEnumerable<WindowsLogicalDiskPerfInfo> Parse(IEnumerable<WmiObject> instances)
    {
        // ReSharper disable once PossibleMultipleEnumeration
        var metricsList = new List<WindowsLogicalDiskPerfInfo>(instances.Count());

        // ReSharper disable once PossibleMultipleEnumeration
        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                metricsList.Add(new WindowsLogicalDiskPerfInfo(instance));
            }
        }

        return metricsList;
    }

    /// <summary>
    /// Represents metric for Windows performance logical disk.
    /// </summary>
    /// <remarks>
    /// See: Win32_PerfFormattedData_PerfDisk_LogicalDisk - <see href="https://wutils.com/wmi/root/cimv2/win32_perfformatteddata_perfdisk_logicaldisk/"/>.
    /// </remarks>
    public readonly struct WindowsLogicalDiskPerfInfo
    {
        public string Name { get; }

        public double? PercentFreeSpace { get; }

        /// <summary>
        /// Kept as its own reading next to PercentFreeSpace; the struct does not combine the two.
        /// </summary>
        public double? PercentFreeSpace_Base { get; }

        public double? CurrentDiskQueueLength { get; }

        public double? AvgDiskReadQueueLength { get; }

        public double? AvgDiskWriteQueueLength { get; }

        public double? PercentDiskWriteTime { get; }

        public double? DiskReadsPersec { get; }

        public double? DiskWritesPersec { get; }

        /// <summary>
        /// Properties are read under the member names, so a member rename changes what is queried.
        /// Free space, its base, the current queue length and the per-second read and write counts
        /// are read as 32-bit unsigned integers, while the average queue lengths and the write-time
        /// percentage are read as 64-bit. All are widened to double, so a PercentFreeSpace of 37 is
        /// stored as 37.0, and a missing Name falls back to "Undetermined".
        /// </summary>
        public WindowsLogicalDiskPerfInfo(WmiObject instance)
        {
            Name = instance.GetPropertyValue<string>(nameof(Name)) ?? "Undetermined";
            PercentFreeSpace = instance.GetPropertyValue<uint>(nameof(PercentFreeSpace));
            PercentFreeSpace_Base = instance.GetPropertyValue<uint>(nameof(PercentFreeSpace_Base));
            CurrentDiskQueueLength = instance.GetPropertyValue<uint>(nameof(CurrentDiskQueueLength));
            AvgDiskReadQueueLength = instance.GetPropertyValue<ulong>(nameof(AvgDiskReadQueueLength));
            AvgDiskWriteQueueLength = instance.GetPropertyValue<ulong>(nameof(AvgDiskWriteQueueLength));
            PercentDiskWriteTime = instance.GetPropertyValue<ulong>(nameof(PercentDiskWriteTime));
            DiskReadsPersec = instance.GetPropertyValue<uint>(nameof(DiskReadsPersec));
            DiskWritesPersec = instance.GetPropertyValue<uint>(nameof(DiskWritesPersec));
        }
    }
}
