/*
 * Sorts files into editor kinds by extension, writes starter files of each kind under names that
 * do not collide, and keeps the environment file's list of included files up to date. The
 * include-list methods share two helpers. Relative turns a file path into a forward-slash path
 * relative to the environment file's folder. FindEntry then looks for that path, ignoring case,
 * among #include lines and bare entries inside a map { } block. SetIncluded and RenameIncluded
 * read the whole environment file, edit one line and write it back. IsIncluded alone checks that
 * the environment file exists before reading it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace codelanguage;

public static class IdeFileFlow
{
    public static IdeFileKind Classify(string path)
    {
        // Path.GetExtension keeps the leading dot and gives an empty string when there is none.
        // Case is ignored, so "Main.CC" is classed as Code.
        string extension = Path.GetExtension(path);
        if (extension.Equals(".cc",   StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".cp",   StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".craft",StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".dm",   StringComparison.OrdinalIgnoreCase))
            return IdeFileKind.Code;
        if (extension.Equals(".cpi", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".cicon",StringComparison.OrdinalIgnoreCase))
            return IdeFileKind.Icon;
        if (extension.Equals(".cpm", StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".cmap",StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".dmm", StringComparison.OrdinalIgnoreCase))
            return IdeFileKind.Map;
        if (extension.Equals(".cpf",  StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".cskin",StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".dmf",  StringComparison.OrdinalIgnoreCase) ||
            extension.Equals(".dmsk", StringComparison.OrdinalIgnoreCase))
            return IdeFileKind.Interface;
        if (extension.Equals(".cpe", StringComparison.OrdinalIgnoreCase))
            return IdeFileKind.Environment;
        return IdeFileKind.Other;
    }

    public static string UniquePath(string directory, string stem, string extension)
    {
        string path = Path.Combine(directory, stem + extension);
        // Tries the bare stem first, then numbered names: with code.cc and code1.cc present, the
        // result is code2.cc.
        for (int n = 1; File.Exists(path); n++) path = Path.Combine(directory, stem + n + extension);
        return path;
    }

    public static string Create(string directory, IdeFileKind kind, bool directionalIcon)
    {
        // CreateDirectory does nothing if the folder exists; it must run before UniquePath probes
        // the folder and before any file is written.
        Directory.CreateDirectory(directory);
        switch (kind)
        {
            case IdeFileKind.Code:
                string code = UniquePath(directory, "code", ".cc");
                File.WriteAllText(code, "// Craft++ code file. Indentation defines the block.\n\nturf\n    floor\n        icon = 'turf.cpi'\n        icon_state = \"floor\"\n    wall\n        icon = 'turf.cpi'\n        icon_state = \"wall\"\n        density = 1\nmob\n    icon = 'mob.cpi'\n    icon_state = \"player\"\n    Login()\n        world << \"Hello, world.\"");
                return code;
            case IdeFileKind.Icon:
                string path = UniquePath(directory, "icon", ".cpi");
                CraftIconFile icon = new CraftIconFile(path) { IconWidth = 32, IconHeight = 32 };
                CraftIconFile.IconState state = icon.AddState("icon", 32, 32);
                if (directionalIcon) state.DirCount = 4;
                // Save reports failure through its return value, so the failure is raised here as
                // an IOException carrying LastError when there is one.
                if (!icon.Save()) throw new IOException(icon.LastError ?? "Could not create the icon file.");
                return path;
            case IdeFileKind.Map:
                string mapPath = UniquePath(directory, "map", ".cpm");
                CraftMapFile map = new CraftMapFile(mapPath) { MaxX = 10, MaxY = 10, MaxZ = 1 };
                // Coordinates start at 1, so the single level gets 100 tiles keyed (1,1,1) through
                // (10,10,1), each set to the same turf path.
                for (int x = 1; x <= 10; x++)
                    for (int y = 1; y <= 10; y++)
                        map.Tiles[(x, y, 1)] = "/turf/floor";
                if (!map.Save()) throw new IOException("Could not create the map file.");
                return mapPath;
            case IdeFileKind.Interface:
                string interfacePath = UniquePath(directory, "interface", ".cpf");
                File.WriteAllText(interfacePath, "// Craft++ interface. The Seeker builds this skin at run time.\n\nmain = Window(title=\"Craft++\";size=800x600;is-default=true;titlebar=true;macro=default)\nmap = Map(pos=0,0;size=480x480;anchor1=0,0;anchor2=80,100;is-visible=true;icon-size=32)\noutput = Output(pos=480,0;size=320x432;anchor1=80,0;anchor2=100,72;is-visible=true)\ninput = Input(pos=480,432;size=320x24;anchor1=80,72;anchor2=100,76;is-visible=true)\ninfo = Info(pos=480,456;size=320x144;anchor1=80,76;anchor2=100,100;is-visible=true)\nbrowser = Browser(pos=0,480;size=800x120;anchor1=0,80;anchor2=100,100;is-visible=false)");
                return interfacePath;
            default:
                // Environment and Other have no starter template.
                throw new ArgumentOutOfRangeException(nameof(kind));
        }
    }

    public static bool IsIncluded(string environmentPath, string filePath)
    {
        // A missing environment file counts as "not included" here, while the other list methods
        // would throw when they read it.
        if (!File.Exists(environmentPath)) return false;
        return FindEntry(File.ReadAllLines(environmentPath), Relative(environmentPath, filePath)) >= 0;
    }

    public static void SetIncluded(string environmentPath, string filePath, bool included)
    {
        string relative = Relative(environmentPath, filePath);
        List<string> lines = File.ReadAllLines(environmentPath).ToList();
        int index = FindEntry(lines, relative);
        // A new entry is appended at the end. Removal deletes only the first matching line. If the
        // list already matches the requested state, the method returns without rewriting the file.
        if (included && index < 0) lines.Add("#include \"" + relative + "\"");
        else if (!included && index >= 0) lines.RemoveAt(index);
        else return;
        File.WriteAllLines(environmentPath, lines);
    }

    // A renamed file keeps its place in the list: the line that listed it names the new path.
    public static void RenameIncluded(string environmentPath, string oldPath, string newPath)
    {
        List<string> lines = File.ReadAllLines(environmentPath).ToList();
        int index = FindEntry(lines, Relative(environmentPath, oldPath));
        if (index < 0) return;
        string entry = lines[index].TrimStart();
        // Slicing off the trimmed entry's length keeps the line's original indentation. An
        // #include line becomes #include "new/path". A map-block entry becomes "new/path" in
        // double quotes, whatever quoting it had before.
        lines[index] = lines[index][..^entry.Length] + (entry.StartsWith("#include", StringComparison.Ordinal) ? "#include \"" : "\"") + Relative(environmentPath, newPath) + "\"";
        File.WriteAllLines(environmentPath, lines);
    }

    public static string FirstOfKind(string directory, IdeFileKind kind)
    {
        if (!Directory.Exists(directory)) return null;
        // Only top-level files are searched, and the first match follows the file system's
        // enumeration order. Returns null when the folder is missing or nothing matches.
        return Directory.EnumerateFiles(directory).FirstOrDefault(path => Classify(path) == kind);
    }

    private static string Relative(string environmentPath, string filePath)
    {
        string directory = Path.GetDirectoryName(environmentPath);
        // An environment path with no folder part, such as "project.cpe", gives an empty
        // directory, so only the file's name is used.
        if (string.IsNullOrEmpty(directory)) return Path.GetFileName(filePath);
        return Path.GetRelativePath(directory, filePath).Replace('\\', '/');
    }

    // The line that lists the file: an #include, or an entry of a map { } block (how new projects list maps).
    private static int FindEntry(IReadOnlyList<string> lines, string relative)
    {
        bool inMapBlock = false;
        for (int i = 0; i < lines.Count; i++)
        {
            string trimmed = lines[i].Trim();
            // Any line holding '{' resets the block state: "map {" opens a map block and any other
            // name closes it. A '}' line also ends the block, and blocks are not nested. Lines
            // containing braces are never matched as entries themselves.
            if (trimmed.Contains('{')) inMapBlock = trimmed[..trimmed.IndexOf('{')].Trim().Equals("map", StringComparison.OrdinalIgnoreCase);
            else if (trimmed.Contains('}')) inMapBlock = false;
            else if (IncludeMatches(trimmed, relative) || inMapBlock && string.Equals(trimmed.Trim('"', '\'').Replace('\\', '/'), relative, StringComparison.OrdinalIgnoreCase)) return i;
        }
        return -1;
    }

    private static bool IncludeMatches(string line, string relative)
    {
        string trimmed = line.Trim();
        if (!trimmed.StartsWith("#include", StringComparison.Ordinal)) return false;
        string rest = trimmed["#include".Length..];
        // Quote, apostrophe or angle-bracket delimiters are all accepted: #include <maps\a.cpm>
        // yields maps/a.cpm.
        string included = rest.Trim().Trim('"', '\'', '<', '>').Replace('\\', '/');
        return string.Equals(included, relative, StringComparison.OrdinalIgnoreCase);
    }
}
