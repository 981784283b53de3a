using System;

namespace codelanguage;

public class CraftIrVmException : Exception
{
    public CraftIrVmException(string message) : base(message) { }
}

public sealed class TryFrame
{
    public int TryPc { get; set; }

    public string? CatchVar { get; set; }
}
