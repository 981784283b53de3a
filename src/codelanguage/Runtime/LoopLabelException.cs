/*
 * Carries a labeled break or continue as an exception, with a message such as "break outer" or
 * "continue outer".
 */
namespace codelanguage;

public class LoopLabelException : Exception
{
    public string Label { get; }
    public bool IsBreak { get; }

    public LoopLabelException(string label, bool isBreak)
        : base(isBreak ? $"break {label}" : $"continue {label}")
    {
        Label = label;
        IsBreak = isBreak;
    }
}
