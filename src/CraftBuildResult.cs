/*
 * Holds a build's outcome, set only at initialization: success flag, output text, optional DmbPath
 * and RscPath, and MissingResources, empty by default.
 */
using System;
using System.Collections.Generic;

namespace codelanguage;

/// <summary>Result from the dedicated Craft DME/DMB pipeline.</summary>
public sealed class CraftBuildResult
{
    public bool Success { get; init; }

    public string Output { get; init; } = "";

    public string? DmbPath { get; init; }

    public string? RscPath { get; init; }

    public IReadOnlyList<string> MissingResources { get; init; } = Array.Empty<string>();
}
