/*
 * Rejects a scrape config in which all eight category settings are null. Any one non-null category
 * passes, whatever its contents.
 */
using FluentValidation;
using Agent.Plugins.WinInfo.Models.Configs;

namespace Agent.Plugins.WinInfo.Validators;

internal class ScrapeConfigWithCategoriesValidator : AbstractValidator<ScrapeConfigWithCategories>
{
    public ScrapeConfigWithCategoriesValidator()
    {
        // The rule targets the whole config object, so its single message is not tied to one
        // category property.
        RuleFor(config => config)
            .Must(config =>
                config.ScrapeCpu != null
                || config.ScrapeDisk != null
                || config.ScrapeNetwork != null
                || config.ScrapeProcesses != null
                || config.ScrapeLogicalDisk != null
                || config.ScrapeMemory != null
                || config.ScrapeOsInfo != null
                || config.ScrapeServices != null)
            .WithMessage("Specify at least one metrics category.");
    }
}
