/*
 * Describes how a statement's execution ended: normally, by return with a value, or by break or
 * continue. Only a Return result carries a value.
 */
namespace codelanguage;

public enum ExecResultType { Normal, Return, Break, Continue }

public readonly struct ExecResult
{
    public ExecResultType Type { get; }
    public CraftValue? ReturnValue { get; }

    public static readonly ExecResult Normal = new(ExecResultType.Normal);
    public static readonly ExecResult Break = new(ExecResultType.Break);
    public static readonly ExecResult Continue = new(ExecResultType.Continue);

    /// <summary>
    /// Private, so a result comes only from the three shared fields, from Return, or from
    /// default(ExecResult), which reads as Normal with a null value.
    /// </summary>
    private ExecResult(ExecResultType type, CraftValue? returnValue = null)
    {
        Type = type;
        ReturnValue = returnValue;
    }

    public static ExecResult Return(CraftValue value) => new(ExecResultType.Return, value);

    public bool IsNormal => Type == ExecResultType.Normal;
    public bool IsReturn => Type == ExecResultType.Return;
    public bool IsBreak => Type == ExecResultType.Break;
    public bool IsContinue => Type == ExecResultType.Continue;
}
