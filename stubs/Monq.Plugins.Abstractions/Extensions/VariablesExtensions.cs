// Stand-in for the agent's plug-in contracts: only what this plug-in calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Monq.Plugins.Abstractions.Extensions;

public static class VariablesExtensions
{
    /// <summary>
    /// Converts task variables into <typeparamref name="T"/> through Newtonsoft.Json, so JsonProperty
    /// names hold and other keys match case-insensitively. By default a value that does not convert
    /// is skipped and its property keeps its default; with <paramref name="skipErrors"/> false it throws.
    /// </summary>
    public static T ToObject<T>(this IDictionary<string, object> variables, bool skipErrors = true)
    {
        var settings = new JsonSerializerSettings();
        if (skipErrors)
            settings.Error = (_, args) => args.ErrorContext.Handled = true;

        return JToken.FromObject(variables).ToObject<T>(JsonSerializer.Create(settings))!;
    }
}
