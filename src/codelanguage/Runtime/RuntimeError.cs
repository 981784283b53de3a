/*
 * A runtime failure with a message and an optional source line and column, both settable after
 * construction.
 */
namespace codelanguage;

public class RuntimeError : Exception
{
    public int? Line { get; set; }
    public int? Column { get; set; }

    public RuntimeError(string message, int? line = null, int? column = null) : base(message)
    {
        Line = line;
        Column = column;
    }
}
