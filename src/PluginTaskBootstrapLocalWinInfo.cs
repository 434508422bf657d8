/*
 * Registers the local WMI metrics task with the plugin host. PluginTask pairs a display name and
 * command with the strategy type. RegisterServiceProvider adds that strategy and the host name and
 * metrics services as transients, then adds validators and Windows services through extension
 * methods.
 */
using Agent.Plugins.WinInfo.Extentions;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Monq.Plugins.Abstractions;
using Monq.Plugins.Abstractions.Models;

namespace Agent.Plugins.WinInfo;

public sealed class PluginTaskBootstrapLocalWinInfo : IPluginTaskBootstrap
{
    private const string Name = "WinInfo Local";
    private const string Command = "winInfoLocal";
    /// <summary>
    /// A new PluginTask instance is built each time this property is read.
    /// </summary>
    public PluginTask PluginTask => new(Name, Command, typeof(PluginTaskStrategyLocalWinInfo));

    public void RegisterServiceProvider(IServiceCollection services, IConfiguration configuration)
    {
        services.AddTransient<PluginTaskStrategyLocalWinInfo>();
        services.AddTransient<Services.IHostNameProvider, Services.Implementation.HostNameProvider>();
        services.AddTransient<Services.IMetricsService, Services.Implementation.MetricsService>();

        services.AddValidators();
        services.AddWindowsServices();
    }
}
