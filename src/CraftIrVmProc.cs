/*
 * Holds a procedure's name, parameter count and start and end values, fixed at construction with
 * no setters.
 */
namespace codelanguage;

public sealed class CraftIrProc
{
    public string Name { get; }
    public int ParameterCount { get; }
    public int Start { get; }
    public int End { get; }

    /// <summary>
    /// Stores arguments unchecked, so null names, negative counts or start after end are kept as
    /// given.
    /// </summary>
    public CraftIrProc(string name, int parameterCount, int start, int end) 
    { 
        Name = name; 
        ParameterCount = parameterCount; 
        Start = start; 
        End = end; 
    }
}
