/*
 * Holds a code file as a list of lines loaded from and saved to its path, with tokens built on
 * demand from the joined lines. Load, Save and Tokenize report failure by returning false instead
 * of throwing; Tokens goes stale after edits until Tokenize runs again.
 */
using System.IO;

namespace codelanguage;

public class CraftCodeFile : CraftFile
{
    public List<string> CodeLines { get; set; } = new();
    public List<Token>  Tokens    { get; set; } = new();

    public CraftCodeFile(string path) : base(path) { }

    /// <summary>
    /// LastModified is updated only when the read succeeds.
    /// </summary>
    public override bool Load()
    {
        try
        {
            CodeLines    = File.ReadAllLines(Path).ToList();
            LastModified = File.GetLastWriteTime(Path);
            return true;
        }
        catch { return false; }
    }

    public override bool Save()
    {
        try
        {
            File.WriteAllLines(Path, CodeLines);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Tokenises CodeLines and stores result in Tokens.</summary>
    public bool Tokenize()
    {
        try
        {
            var source = string.Join("\n", CodeLines);
            var lexer  = new Lexer(source, "");
            Tokens     = lexer.Tokenize();
            return true;
        }
        catch { return false; }
    }

    public string GetCode()              => string.Join("\n", CodeLines);
    /// <summary>
    /// Splits only on '\n', so "\r\n" text keeps a trailing '\r' on each line; GetCode joins back
    /// with '\n'.
    /// </summary>
    public void   SetCode(string code)   => CodeLines = code.Split('\n').ToList();
}
