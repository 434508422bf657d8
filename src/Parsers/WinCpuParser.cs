/*
 * Turns WMI result objects for per-processor performance data into WindowsCpuInfo values. Parse
 * walks the sequence, skips null entries and builds one struct per object, whose constructor reads
 * each property by the name of the matching member.
 */
using WmiLight;

#pragma warning disable CA1051 // Do not declare visible instance fields
#pragma warning disable S1104 // Fields should not have public accessibility
#pragma warning disable S3898 // Value types should implement "IEquatable<T>"

namespace Agent.Plugins.WinInfo.Parsers;

/// <summary>
/// Provides methods for parsing <see cref="WindowsCpuInfo"/> from system management.
/// </summary>
public static class WinCpuParser
{
    /// <summary>
    /// The list is sized from Count() and then filled in a second loop, so the input is enumerated
    /// twice. An empty input gives an empty list, and null entries leave the list shorter than its
    /// capacity.
    /// </summary>
    public static IEnumerable<WindowsCpuInfo> Parse(IEnumerable<WmiObject> instances)
    {
        // ReSharper disable once PossibleMultipleEnumeration
        var metricsList = new List<WindowsCpuInfo>(instances.Count());

        // ReSharper disable once PossibleMultipleEnumeration
        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                metricsList.Add(new WindowsCpuInfo(instance));
            }
        }

        return metricsList;
    }

    /// <summary>
    /// Represents metric for Windows CPU.
    /// </summary>
    /// <remarks>
    /// <see href="https://wutils.com/wmi/root/cimv2/win32_perfformatteddata_perfos_processor/">src</see>
    /// </remarks>
    public readonly struct WindowsCpuInfo
    {
        public string Name { get; }

        public double? PercentDPCTime { get; }

        public double? PercentIdleTime { get; }

        public double? PercentInterruptTime { get; }

        public double? PercentPrivilegedTime { get; }

        public double? PercentProcessorTime { get; }

        public double? PercentUserTime { get; }

        /// <summary>
        /// Each property is looked up by its member name, so renaming a member changes the WMI
        /// property it reads. A missing Name becomes "Undetermined". Each percentage is read as an
        /// unsigned 64-bit integer and widened to double, so a reading of 12 is stored as 12.0.
        /// </summary>
        public WindowsCpuInfo(WmiObject instance)
        {
            Name = instance.GetPropertyValue<string>(nameof(Name)) ?? "Undetermined";
            PercentDPCTime = instance.GetPropertyValue<ulong>(nameof(PercentDPCTime));
            PercentIdleTime = instance.GetPropertyValue<ulong>(nameof(PercentIdleTime));
            PercentInterruptTime = instance.GetPropertyValue<ulong>(nameof(PercentInterruptTime));
            PercentPrivilegedTime = instance.GetPropertyValue<ulong>(nameof(PercentPrivilegedTime));
            PercentProcessorTime = instance.GetPropertyValue<ulong>(nameof(PercentProcessorTime));
            PercentUserTime = instance.GetPropertyValue<ulong>(nameof(PercentUserTime));
        }
    }
}
