/*
 * A text file whose Load only checks that the file exists and whose Save always reports success.
 */
using System.IO;

namespace codelanguage;

public sealed class CraftTextFile : CraftFile
{
    public CraftTextFile(string path) : base(path) { }
    public override bool Load() => File.Exists(Path);
    public override bool Save() => true;
}
