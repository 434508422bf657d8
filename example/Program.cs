// Does the agent's part: finds the bootstrap by its task command, registers its services,
// resolves the strategy, runs it with the task variables and prints the metric lines.
using Agent.Plugins.WinInfo;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions;
using Newtonsoft.Json;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: <winInfoLocal|winInfoRemote> <task variables JSON file>");
    return 2;
}

// Scans the plug-in assembly for every concrete bootstrap, creates each through its parameterless
// constructor and keeps the first whose command equals the argument exactly, so winInfoLocal and
// winInfoRemote are matched case-sensitively.
var bootstrap = typeof(PluginTaskBootstrapLocalWinInfo).Assembly.GetTypes()
    .Where(type => typeof(IPluginTaskBootstrap).IsAssignableFrom(type) && !type.IsAbstract)
    .Select(type => (IPluginTaskBootstrap)Activator.CreateInstance(type)!)
    .FirstOrDefault(candidate => candidate.PluginTask.Command == args[0]);
if (bootstrap == null)
{
    Console.Error.WriteLine($"Unknown task command: {args[0]}");
    return 2;
}

// Every log level goes to standard error, which leaves standard output for metric lines only.
var services = new ServiceCollection()
    .AddLogging(logging => logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace));
bootstrap.RegisterServiceProvider(services, new ConfigurationBuilder().Build());
using var provider = services.BuildServiceProvider();
var strategy = (IPluginTaskStrategy)provider.GetRequiredService(bootstrap.PluginTask.StrategyType);

try
{
    var variables = JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(args[1]))!;
    var result = await strategy.Run(variables, [], CancellationToken.None);
    if (result.TryGetValue("metrics", out var metrics))
        foreach (var line in (IEnumerable<string>)metrics)
            Console.Write(line);
    return 0;
}
catch (Exception ex)
{
    // Failures in reading, parsing or running print only their message and exit 1, apart from the
    // usage and unknown-command exit 2.
    Console.Error.WriteLine(ex.Message);
    return 1;
}
