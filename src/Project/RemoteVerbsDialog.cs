/*
 * Plain data holders describing a remote verb and its parameters, with each string defaulting to
 * empty rather than null.
 */
namespace codelanguage;

public sealed class RemoteVerbParameter
{
    public string Name { get; set; } = string.Empty;
    public string Type { get; set; } = string.Empty;
}

public sealed class RemoteVerb
{
    public string Name { get; set; } = string.Empty;
    public string Label { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Starts as an empty list, so parameters can be added without a null check.
    /// </summary>
    public List<RemoteVerbParameter> Parameters { get; set; } = [];
}
