/*
 * A pointer as a getter and setter pair over CraftValue.
 */
namespace codelanguage;

public sealed class CraftPointer
{
    public required Func<CraftValue> Read { get; init; }
    public required Action<CraftValue> Write { get; init; }
}
