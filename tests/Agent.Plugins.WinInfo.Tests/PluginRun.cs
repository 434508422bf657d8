using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Newtonsoft.Json;

namespace Agent.Plugins.WinInfo.Tests;

/// <summary>
/// Runs a task as the agent joins the plug-in: the bootstrap's services plus logging, the strategy
/// resolved by the task's strategy type, Run with the task variables.
/// </summary>
internal static class PluginRun
{
    /// <summary>
    /// One machine repository for the whole run, so parallel tests share one value.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTestMachines() =>
        Environment.SetEnvironmentVariable("WMI_REPOSITORY", Path.Combine(AppContext.BaseDirectory, "hosts"));

    /// <summary>
    /// The lines under "metrics" as returned.
    /// </summary>
    public static async Task<List<string>> Lines(IPluginTaskBootstrap bootstrap, string variablesJson)
    {
        var services = new ServiceCollection().AddLogging();
        bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());
        using var provider = services.BuildServiceProvider();
        var strategy = (IPluginTaskStrategy)provider.GetRequiredService(bootstrap.PluginTask.StrategyType);
        var variables = JsonConvert.DeserializeObject<Dictionary<string, object>>(variablesJson)!;

        var result = await strategy.Run(variables, [], CancellationToken.None);
        return result.TryGetValue("metrics", out var metrics) ? [.. (IEnumerable<string>)metrics] : [];
    }

    /// <summary>
    /// The lines of a winInfoLocal run without their timestamps.
    /// </summary>
    public static async Task<List<string>> Local(string variablesJson) =>
        WithoutTimestamps(await Lines(new PluginTaskBootstrapLocalWinInfo(), variablesJson));

    /// <summary>
    /// The lines of a winInfoRemote run against a test machine, without their timestamps.
    /// </summary>
    public static async Task<List<string>> Remote(string host, string scrapeConfig) =>
        WithoutTimestamps(await Lines(new PluginTaskBootstrapRemoteWinInfo(), $$"""
            {"wmiConfig": {"host": "{{host}}", "username": "monitor", "password": "secret"}, "scrapeConfig": {{scrapeConfig}}}
            """));

    private static List<string> WithoutTimestamps(List<string> lines) =>
        [.. lines.Select(line => Regex.Replace(line.TrimEnd(), @" \d+$", ""))];
}
