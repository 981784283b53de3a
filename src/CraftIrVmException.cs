using System;

namespace codelanguage;

public class CraftIrVmException : Exception
{
    public CraftIrVmException(string message) : base(message) { }
}

/// <summary>
/// Records an entered try block, with the state that a throw inside it returns to.
/// </summary>
public sealed class TryFrame
{
    public int TryPc { get; set; }

    public string? CatchVar { get; set; }

    // The locals of the proc run that entered the try, and the value stack depth there.
    public Dictionary<string, object>? Locals { get; set; }

    public int StackDepth { get; set; }
}
