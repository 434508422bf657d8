// Stand-in for WmiLight: one instance returned by a query, carrying only its selected properties.
using System.Globalization;
using System.Text.Json;

namespace WmiLight;

/// <summary>
/// One instance of a WMI class.
/// </summary>
public class WmiObject
{
    private readonly IReadOnlyDictionary<string, JsonElement> _properties;

    internal WmiObject(string className, IReadOnlyDictionary<string, JsonElement> properties)
    {
        Class = className;
        _properties = properties;
    }

    /// <summary>
    /// The class name as the machine file writes it.
    /// </summary>
    public string Class { get; }

    /// <summary>
    /// A number converted to <typeparamref name="T"/>, a string as it is; a null, missing or
    /// unselected property gives the default.
    /// </summary>
    public T GetPropertyValue<T>(string propertyName)
    {
        if (!_properties.TryGetValue(propertyName, out var value))
            return default!;

        return value.ValueKind switch
        {
            JsonValueKind.Number => (T)Convert.ChangeType(value.GetDecimal(), typeof(T), CultureInfo.InvariantCulture),
            JsonValueKind.String => (T)(object)value.GetString()!,
            _ => default!
        };
    }
}
