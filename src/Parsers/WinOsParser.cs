/*
 * Turns one WMI object into a WindowsOsInfo. A Win32_OperatingSystem object fills Caption and
 * Version, a Win32_ComputerSystem object fills Domain, DNSHostName and Workgroup, and every other
 * field stays null. A caller that wants all five values therefore parses one object of each class.
 */
using WmiLight;

namespace Agent.Plugins.WinInfo.Parsers;

public static class WinOsParser
{
    public static WindowsOsInfo Parse(WmiObject instance)
    {
        return new WindowsOsInfo(instance);
    }

    public readonly struct WindowsOsInfo
    {
        public string? Caption { get; }

        public Version? Version { get; }

        public string? Domain { get; }

        public string? DNSHostName { get; }

        public string? Workgroup { get; }

        public WindowsOsInfo(WmiObject instance)
        {
            Caption = null;
            Version = null;
            Domain = null;
            DNSHostName = null;
            Workgroup = null;

            if (instance.Class == "Win32_OperatingSystem")
            {
                Caption = instance.GetPropertyValue<string>("Caption") ?? "Undetermined";
                // Version is left null when the text does not parse. For example, "10.0.17763"
                // becomes major 10, minor 0 and build 17763.
                if (System.Version.TryParse(instance.GetPropertyValue<string>("Version"), out var parsedVersion))
                {
                    Version = parsedVersion;
                }
            }

            if (instance.Class == "Win32_ComputerSystem")
            {
                Domain = instance.GetPropertyValue<string>("Domain") ?? "Undetermined";
                DNSHostName = instance.GetPropertyValue<string>("DNSHostname") ?? "Undetermined";
                Workgroup = instance.GetPropertyValue<string>("Workgroup") ?? "Undetermined";
            }
        }
    }
}
