namespace Agent.Plugins.WinInfo.Models.Configs;

/// <summary>
/// Connection settings for the host. A null or empty Namespace falls back to root\cimv2.
/// </summary>
public class WmiConfig
{
    public string Host { get; set; } = string.Empty;

    public string Username { get; set; } = string.Empty;

    public string Password { get; set; } = string.Empty;

    public string? Namespace { get; set; }
}
