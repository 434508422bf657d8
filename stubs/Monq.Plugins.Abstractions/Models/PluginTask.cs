// Stand-in for the agent's plug-in contracts: only what this plug-in calls.
namespace Monq.Plugins.Abstractions.Models;

/// <summary>
/// A task a plug-in offers: its name, the command the agent starts it by, and its strategy type.
/// </summary>
public record PluginTask(string Name, string Command, Type StrategyType);
