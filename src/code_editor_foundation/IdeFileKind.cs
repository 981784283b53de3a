namespace codelanguage;

/// <summary>
/// What kind of project file a path is, as <see cref="IdeFileFlow.Classify"/> decides.
/// </summary>
public enum IdeFileKind
{
    Code,
    Icon,
    Map,
    Interface,
    Environment,
    Other
}
