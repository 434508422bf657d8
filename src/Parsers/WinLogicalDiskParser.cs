using WmiLight;

#pragma warning disable CA1051 // Do not declare visible instance fields
#pragma warning disable S1104 // Fields should not have public accessibility
#pragma warning disable S3898 // Value types should implement "IEquatable<T>"

namespace Agent.Plugins.WinInfo.Parsers;

/// <summary>
/// Provides methods for parsing <see cref="WindowsLogicalDiskInfo"/> from system management.
/// </summary>
public static class WinLogicalDiskParser
{
    /// <summary>
    /// Skips null rows; counting first and then iterating enumerates the source twice.
    /// </summary>
    public static IEnumerable<WindowsLogicalDiskInfo> Parse(IEnumerable<WmiObject> instances)
    {
        // ReSharper disable once PossibleMultipleEnumeration
        var metricsList = new List<WindowsLogicalDiskInfo>(instances.Count());

        // ReSharper disable once PossibleMultipleEnumeration
        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                metricsList.Add(new WindowsLogicalDiskInfo(instance));
            }
        }

        return metricsList;
    }

    /// <summary>
    /// Represents metric from WMI queries in Win32_DiskDrive class
    /// </summary>
    /// <remarks>
    /// See: Win32_DiskDrive - https://wutils.com/wmi/root/cimv2/cim_logicaldisk.
    /// </remarks>
    public readonly struct WindowsLogicalDiskInfo
    {
        public string Name { get; }

        public string FileSystem { get; }

        /// <summary>
        /// Missing Name or FileSystem becomes "Undetermined", so an unformatted volume still yields
        /// a row.
        /// </summary>
        public WindowsLogicalDiskInfo(WmiObject instance)
        {
            Name = instance.GetPropertyValue<string>(nameof(Name)) ?? "Undetermined";
            FileSystem = instance.GetPropertyValue<string>(nameof(FileSystem)) ?? "Undetermined";
        }
    }
}
