namespace codelanguage
{
    public class ErrorColorizer
    {
  // ── Public API ──────────────────────────────────────────────────────────
  /// <summary>1-based line number of the error, or -1 if none.</summary>
  public int ErrorLine { get; set; } = -1;
  /// <summary>1-based column number of the error.</summary>
  public int ErrorColumn { get; set; } = -1;
    }
}
