/*
 * Requires host, user name and password to all be non-empty. A failure reports one message, which
 * TaskParametersValidationService turns into a thrown ValidationException.
 */
using FluentValidation;
using Agent.Plugins.WinInfo.Models.Configs;

namespace Agent.Plugins.WinInfo.Validators;

internal class WmiConfigValidator : AbstractValidator<WmiConfig>
{
    public WmiConfigValidator()
    {
        RuleFor(config => config)
            .Must(config =>
                !string.IsNullOrEmpty(config.Host)
                && !string.IsNullOrEmpty(config.Username)
                && !string.IsNullOrEmpty(config.Password))
            .WithMessage("You should configure settings for connection to remote WMI.");
    }
}
