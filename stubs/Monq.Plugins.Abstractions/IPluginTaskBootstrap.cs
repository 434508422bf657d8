// Stand-in for the agent's plug-in contracts: only what this plug-in calls.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions.Models;

namespace Monq.Plugins.Abstractions;

/// <summary>
/// Entry point the agent finds in a plug-in assembly: names the task and registers its services.
/// </summary>
public interface IPluginTaskBootstrap
{
    /// <summary>
    /// The task this bootstrap serves, with the strategy type the agent resolves to run it.
    /// </summary>
    PluginTask PluginTask { get; }

    /// <summary>
    /// Registers the task's strategy and the services it needs.
    /// </summary>
    void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration);
}
