// Stand-in for the agent's plug-in contracts: only what this plug-in calls.
namespace Monq.Plugins.Abstractions;

/// <summary>
/// One run of a plug-in task.
/// </summary>
public interface IPluginTaskStrategy
{
    /// <summary>
    /// Runs the task with its variables and returns its results by key.
    /// </summary>
    Task<IDictionary<string, object>> Run(IDictionary<string, object> variables,
        IEnumerable<string> securedVariables,
        CancellationToken cancellationToken);
}
