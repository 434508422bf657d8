// Stand-in for WmiLight and the Windows WMI service: a connection reads the machine file
// WMI_REPOSITORY/HOST.json and answers WQL queries from it.
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace WmiLight;

/// <summary>
/// A connection to one WMI namespace of one machine.
/// </summary>
public sealed class WmiConnection : IDisposable
{
    private static readonly Regex PathRegex = new(@"^\\\\(?<host>[^\\]+)\\(?<namespace>.+)$");

    private static readonly Regex QueryRegex = new(
        @"^\s*SELECT\s+(?<properties>.+?)\s+FROM\s+(?<class>\w+)(\s+WHERE\s+(?<property>\w+)\s+LIKE\s+'(?<pattern>(?:[^'\\]|\\.)*)')?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Singleline);

    private readonly string _namespace;
    private readonly JsonElement _machine;

    /// <summary>
    /// The local machine, host "localhost", namespace root\cimv2.
    /// </summary>
    public WmiConnection() : this(@"\\localhost\root\cimv2", null, null)
    {
    }

    /// <summary>
    /// The machine and namespace of a \\HOST\NAMESPACE path. Credentials and options are
    /// accepted; the stand-in does not sign in.
    /// </summary>
    public WmiConnection(string path, NetworkCredential? credentials, WmiConnectionOptions? options)
    {
        var match = PathRegex.Match(path);
        if (!match.Success)
            throw new ArgumentException($"Invalid WMI path: {path}", nameof(path));

        var host = match.Groups["host"].Value;
        _namespace = match.Groups["namespace"].Value;

        var repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
        if (string.IsNullOrEmpty(repository))
            throw new InvalidOperationException("WMI_REPOSITORY is not set: no machine can be reached.");
        var file = Path.Combine(repository, host + ".json");
        if (!File.Exists(file))
            throw new InvalidOperationException($"The RPC server is unavailable: host '{host}' has no file {file}.");

        using var document = JsonDocument.Parse(File.ReadAllText(file));
        _machine = document.RootElement.Clone();
    }

    /// <summary>
    /// Runs "SELECT p1, p2 | * FROM Class [WHERE Prop LIKE '...']" against the machine file.
    /// </summary>
    public IEnumerable<WmiObject> CreateQuery(string wql)
    {
        var query = QueryRegex.Match(wql);
        if (!query.Success)
            throw new InvalidOperationException($"Invalid query: {wql}");

        var wmiNamespace = Find(_machine, _namespace)
            ?? throw new InvalidOperationException($"Invalid namespace: {_namespace}");
        var wmiClass = Find(wmiNamespace.Value, query.Groups["class"].Value)
            ?? throw new InvalidOperationException($"Invalid class: {query.Groups["class"].Value}");

        var selected = query.Groups["properties"].Value.Split(',', StringSplitOptions.TrimEntries);
        var selectAll = selected.Contains("*");
        var filterProperty = query.Groups["property"].Value;
        var filter = query.Groups["property"].Success ? LikeToRegex(query.Groups["pattern"].Value) : null;

        var result = new List<WmiObject>();
        foreach (var instance in wmiClass.Value.EnumerateArray())
        {
            if (filter != null && !(Find(instance, filterProperty)?.Value is { ValueKind: JsonValueKind.String } value
                                    && filter.IsMatch(value.GetString()!)))
                continue;

            var properties = instance.EnumerateObject()
                .Where(p => selectAll || selected.Contains(p.Name, StringComparer.OrdinalIgnoreCase))
                .ToDictionary(p => p.Name, p => p.Value, StringComparer.OrdinalIgnoreCase);

            result.Add(new WmiObject(wmiClass.Name, properties));
        }

        return result;
    }

    public void Dispose()
    {
    }

    /// <summary>
    /// Undoes the \\ and \' escapes of a WQL literal, then turns % into any run and _ into one character.
    /// </summary>
    private static Regex LikeToRegex(string pattern)
    {
        var literal = Regex.Replace(pattern, @"\\(.)", "$1");
        var regex = string.Concat(literal.Select(c => c switch
        {
            '%' => ".*",
            '_' => ".",
            _ => Regex.Escape(c.ToString())
        }));
        return new Regex("^" + regex + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
    }

    private static JsonProperty? Find(JsonElement element, string name) =>
        element.EnumerateObject().Cast<JsonProperty?>()
            .FirstOrDefault(p => string.Equals(p!.Value.Name, name, StringComparison.OrdinalIgnoreCase));
}
