/*
 * Settings that every category shares; a category given without Enabled stays enabled.
 */
namespace Agent.Plugins.WinInfo.Models.Configs;

public class MetricConfigBase
{
    public string? ConfigItemComponent { get; set; }

    public string? ConfigItemComponentSlot { get; set; }

    public bool Enabled { get; set; } = true;
}
