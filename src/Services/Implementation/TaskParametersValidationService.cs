/*
 * Gathers the input checks used by the task strategies. Each check throws a ValidationException on
 * failure instead of returning a result. WMI and scrape configs are rejected when null, then run
 * through their FluentValidation validators. Failures are grouped by property, joined into one
 * message, logged and thrown.
 */
using FluentValidation;
using Agent.Plugins.WinInfo.Models.Configs;
using Microsoft.Extensions.Logging;
using Monq.Plugins.Abstractions.Extensions;
using System.Text;

namespace Agent.Plugins.WinInfo.Services.Implementation;

public class TaskParametersValidationService : ITaskParametersValidationService
{
    private readonly IValidator<WmiConfig> _wmiConfigValidator;
    private readonly IValidator<ScrapeConfigWithCategories> _scrapeConfigValidator;
    private readonly ILogger<TaskParametersValidationService> _logger;

    public TaskParametersValidationService(IValidator<WmiConfig> wmiConfigValidator,
        IValidator<ScrapeConfigWithCategories> scrapeConfigValidator,
        ILogger<TaskParametersValidationService> logger)
    {
        _wmiConfigValidator = wmiConfigValidator;
        _scrapeConfigValidator = scrapeConfigValidator;
        _logger = logger;
    }

    public void ValidateWmiConfig(WmiConfig config)
    {
        // A null config gets its own readable message instead of being passed to the validator.
        if (config == null)
            throw new ValidationException("WMI connection settings is empty.");

        var result = _wmiConfigValidator.Validate(config);
        if (!result.IsValid)
            BuildValidationErrorsResult(result.Errors);
    }

    public void ValidateScrapeConfig(ScrapeConfigWithCategories config)
    {
        if (config == null)
            throw new ValidationException("Scrape config is empty.");

        var result = _scrapeConfigValidator.Validate(config);
        if (!result.IsValid)
            BuildValidationErrorsResult(result.Errors);
    }

    public void ValidateConvertaionToTaskParameters(Models.TaskParameters taskParameters,
    IDictionary<string, object> variables)
    {
        // The passed taskParameters is not used. The variables are converted again with the false
        // argument, and any failure surfaces as the exception from that call.
        variables.ToObject<Models.TaskParameters>(false);
    }

    private void BuildValidationErrorsResult(List<FluentValidation.Results.ValidationFailure> errors)
    {
        // Example: two failures on property P with messages m1 and m2 produce "Invalid task
        // parameters:P: m1, m2 ". Each group ends with a trailing space.
        var errorProperties = errors.GroupBy(x => x.PropertyName, x => x.ErrorMessage).ToList();
        var sb = new StringBuilder();
        sb.Append("Invalid task parameters:");
        foreach (var property in errorProperties)
            sb.Append($"{property.Key}: {string.Join(", ", property)} ");

        var errorText = sb.ToString();

        _logger.LogError(errorText);
        throw new ValidationException(errorText);
    }
}
