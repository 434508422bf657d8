/*
 * Registers the remote WMI metrics task with the plugin host. It makes the same service
 * registrations as the local bootstrap, but with its own name and command and with
 * PluginTaskStrategyRemoteWinInfo as the strategy.
 */
using Agent.Plugins.WinInfo.Extentions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;

namespace Agent.Plugins.WinInfo;

public sealed class PluginTaskBootstrapRemoteWinInfo : IPluginTaskBootstrap
{
    private const string Name = "WinInfo Remote";
    private const string Command = "winInfoRemote";
    /// <summary>
    /// A new PluginTask is created on every read, and the command string is what selects this
    /// strategy.
    /// </summary>
    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategyRemoteWinInfo));

    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<PluginTaskStrategyRemoteWinInfo>();
        services.AddTransient<Services.IHostNameProvider, Services.Implementation.HostNameProvider>();
        services.AddTransient<Services.IMetricsService, Services.Implementation.MetricsService>();

        services.AddValidators();
        services.AddWindowsServices();
    }
}
