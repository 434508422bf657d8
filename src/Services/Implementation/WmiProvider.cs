/*
 * Runs a WQL query on a given connection. It logs the query text at debug level and copies every
 * result object into a list before returning.
 */
using Microsoft.Extensions.Logging;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services.Implementation;

internal class WmiProvider : IWmiProvider
{
    private readonly ILogger<WmiProvider> _logger;

    public WmiProvider(ILogger<WmiProvider> logger)
    {
        _logger = logger;
    }

    public List<WmiObject> GetQueryResult(string query, WmiConnection connection)
    {
        _logger.LogDebug("Wmi query: {Query}", query);
        return connection.CreateQuery(query).ToList();
    }
}
