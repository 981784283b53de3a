/*
 * Bundles a temporary directory path with a source directory path in one immutable value record.
 */
namespace codelanguage
{
    public sealed record StagedUpdate(string TemporaryDirectory, string SourceDirectory);
}
