/*
 * Registers the plugin's validators, metric collectors and WMI provider with a
 * Microsoft.Extensions.DependencyInjection container. Each method adds its registrations and
 * returns the same collection, so the two calls can be chained at startup in either order.
 */
using Agent.Plugins.WinInfo.Models.Configs;
using Agent.Plugins.WinInfo.Services;
using Agent.Plugins.WinInfo.Services.Implementation;
using Agent.Plugins.WinInfo.Services.Implementation.Collectors;
using Agent.Plugins.WinInfo.Validators;
using FluentValidation;
using Microsoft.Extensions.DependencyInjection;

namespace Agent.Plugins.WinInfo.Extentions;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddValidators(this IServiceCollection services)
    {
        // The validation service lives for the whole container's lifetime, while the
        // FluentValidation validators for WmiConfig and ScrapeConfigWithCategories are created
        // once per scope.
        services.AddSingleton<ITaskParametersValidationService, TaskParametersValidationService>();
        services.AddScoped<IValidator<WmiConfig>, WmiConfigValidator>();
        services.AddScoped<IValidator<ScrapeConfigWithCategories>, ScrapeConfigWithCategoriesValidator>();

        return services;
    }

    public static IServiceCollection AddWindowsServices(this IServiceCollection services)
    {
        // Eight collectors share one interface, so resolving IEnumerable<ISystemMetricCollector>
        // yields all of them in this order, while resolving a single ISystemMetricCollector yields
        // only the last one added.
        services.AddSingleton<ISystemMetricCollector, WinCpuUsageCollector>();
        services.AddSingleton<ISystemMetricCollector, WinDiskCollector>();
        services.AddSingleton<ISystemMetricCollector, WinLogicalDiskInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, WinMemoryUsageCollector>();
        services.AddSingleton<ISystemMetricCollector, WinNetworkInterfaceCollector>();
        services.AddSingleton<ISystemMetricCollector, WinOsInfoCollector>();
        services.AddSingleton<ISystemMetricCollector, WinProcessCollector>();
        services.AddSingleton<ISystemMetricCollector, WinServiceCollector>();

        services.AddSingleton<IWmiProvider, WmiProvider>();

        return services;
    }
}
