using System.Collections.Generic;
using WmiLight;

namespace Agent.Plugins.WinInfo.Services
{
    /// <summary>
    /// Provides querying for WMI queries, using specified connection.
    /// </summary>
    public interface IWmiProvider
    {
        /// <summary>
        /// Executes the specified WMI query in the specified connection.
        /// </summary>
        /// <param name="query">WMI query.</param>
        /// <param name="connection"><see cref="WmiConnection"/>.</param>
        /// <returns>List of <see cref="WmiObject"/>.</returns>
        List<WmiObject> GetQueryResult(string query, WmiConnection connection);
    }
}
