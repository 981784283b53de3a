using System;
using System.Collections.Generic;

namespace codelanguage;

/// <summary>
/// One <c>codehelp</c> command page.
/// </summary>
public sealed class ReferenceTopic
{
    public string Id { get; set; } = "";
    public HashSet<string> Aliases { get; } = new(StringComparer.OrdinalIgnoreCase);
    public string Title { get; set; } = "";
    public string Summary { get; set; } = "";
    public List<string> Categories { get; } = [];
    public string? SeeAlso { get; set; }
    public List<Section> Sections { get; } = [];
}

/// <summary>
/// One item in a section body.
/// </summary>
public abstract class ContentLine
{
    public string Text { get; set; }
}

/// <summary>Ordinary prose.</summary>
public sealed class ParagraphContentLine : ContentLine
{
    public ParagraphContentLine(string text) => Text = text;
}

/// <summary>Preformatted code with an optional caption.</summary>
public sealed class CodeContentLine : ContentLine
{
    public string? Caption { get; set; }
    public string Code { get; set; } = "";

    public CodeContentLine(string code, string? caption = null)
    {
        Code = code;
        Caption = caption;
    }
}

/// <summary>One bullet item.</summary>
public sealed class BulletContentLine : ContentLine
{
    public BulletContentLine(string text) => Text = text;
}
