/*
 * Reads the DNS host name of the machine behind a WMI connection. It queries Win32_ComputerSystem
 * through IWmiProvider and takes the DNSHostname property of the first row.
 */
using Microsoft.Extensions.Logging;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation;

public class HostNameProvider : IHostNameProvider
{
    private readonly ILogger<HostNameProvider> _logger;
    private const string HostNameSelectQuery = @"SELECT 
    DNSHostname
FROM Win32_ComputerSystem";

    private readonly IWmiProvider _wmiProvider;

    public HostNameProvider(IWmiProvider wmiProvider,
        ILogger<HostNameProvider> logger)
    {
        _wmiProvider = wmiProvider;
        _logger = logger;
    }

    public string Get(WmiConnection connection)
    {
        // First throws if the query returns no rows. That exception propagates out of
        // ConfigureScrapeMetricsByTaskParameters to the strategy.
        var result = _wmiProvider.GetQueryResult(HostNameSelectQuery, connection).First();
        var hostName = result.GetPropertyValue<string>("DNSHostname");
        _logger.LogDebug("DNSHostname: {HostName}", hostName);

        return hostName;
    }
}
