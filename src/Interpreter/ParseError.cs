/*
 * An exception that carries a message with the line, column and optional file name where it
 * applies.
 */
namespace codelanguage;

public class ParseError : Exception
{
    public int Line { get; set; }
    public int Column { get; set; }
    public string ErrorMessage { get; set; }
    public string? FileName { get; set; }

    public ParseError(string message, int line, int column, string? fileName = null) : base(message)
    {
        ErrorMessage = message;
        Line = line;
        Column = column;
        FileName = fileName;
    }
}
