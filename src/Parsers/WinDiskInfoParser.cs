using WmiLight;

#pragma warning disable CA1051 // Do not declare visible instance fields
#pragma warning disable S1104 // Fields should not have public accessibility
#pragma warning disable S3898 // Value types should implement "IEquatable<T>"

namespace Agent.Plugins.WinInfo.Parsers;

/// <summary>
/// Provides methods for parsing <see cref="WindowsDiskInfo"/> from system management.
/// </summary>
public static class WinDiskInfoParser
{
    /// <summary>
    /// Null rows are skipped; the input is counted and then enumerated, so it is walked twice.
    /// </summary>
    public static IEnumerable<WindowsDiskInfo> Parse(IEnumerable<WmiObject> instances)
    {
        // ReSharper disable once PossibleMultipleEnumeration
        var metricsList = new List<WindowsDiskInfo>(instances.Count());

        // ReSharper disable once PossibleMultipleEnumeration
        foreach (var instance in instances)
        {
            if (instance is not null)
            {
                metricsList.Add(new WindowsDiskInfo(instance));
            }
        }

        return metricsList;
    }

    /// <summary>
    /// Represents metric from WMI queries in Win32_DiskDrive class
    /// </summary>
    /// <remarks>
    /// <see href="https://wutils.com/wmi/root/cimv2/cim_logicaldisk"/>.
    /// </remarks>
    public readonly struct WindowsDiskInfo
    {
        /// <summary>
        /// Win32_DiskDrive.Name.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Win32_DiskDrive.Caption.
        /// </summary>
        public string Caption { get; }

        /// <summary>
        /// Win32_DiskDrive.Model.
        /// </summary>
        public string Model { get; }

        /// <summary>
        /// Win32_DiskDrive.DeviceID.
        /// </summary>
        public string DeviceID { get; }

        /// <summary>
        /// Win32_DiskDrive.Status.
        /// </summary>
        public string Status { get; }

        /// <summary>
        /// Every string property falls back to "Undetermined", so consumers never see null strings
        /// from this struct.
        /// </summary>
        public WindowsDiskInfo(WmiObject instance)
        {
            Name = instance.GetPropertyValue<string>(nameof(Name)) ?? "Undetermined";
            Caption = instance.GetPropertyValue<string>(nameof(Caption)) ?? "Undetermined";
            Model = instance.GetPropertyValue<string>(nameof(Model)) ?? "Undetermined";
            DeviceID = instance.GetPropertyValue<string>(nameof(DeviceID)) ?? "Undetermined";
            Status = instance.GetPropertyValue<string>(nameof(Status)) ?? "Undetermined";
        }
    }
}
