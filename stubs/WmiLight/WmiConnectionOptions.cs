// Stand-in for WmiLight: only what this plug-in calls.
namespace WmiLight;

/// <summary>
/// Options of a WMI connection; accepted, not acted on, since the stand-in does not sign in.
/// </summary>
public class WmiConnectionOptions
{
    public bool EnablePackageEncryption { get; set; }
}
