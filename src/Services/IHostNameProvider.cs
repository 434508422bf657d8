using WmiLight;

namespace Agent.Plugins.WinInfo.Services
{
    /// <summary>
    /// Name resolution service.
    /// </summary>
    public interface IHostNameProvider
    {
        /// <summary>
        /// Get name by WMI connection.
        /// </summary>
        /// <param name="connection"><see cref="WmiConnection"/>.</param>
        /// <returns>Host name, FullyQualifiedDomainName or empty string.</returns>
        string Get(WmiConnection connection);
    }
}
