/*
 * Builds a world from source text into two zip archives beside the input path: a .cpp world
 * archive holding a manifest, the source, the compiled IR as JSON and its disassembly, and an .rsc
 * cache of resource files. Build preprocesses the source to find file-path literals, compiles IR
 * either from given statements or through the preprocess, lex, validate, parse and analyze chain,
 * and writes both archives only when every referenced resource exists. ReadWorldSource and
 * ReadIrModule open a .cpp archive by fixed entry names and return null on any failure.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;

namespace codelanguage;

public static class CraftBuild
{
    /// <summary>
    /// Format names stamped into the two manifests so a reader can tell the archives apart.
    /// </summary>
    private const string WorldFormat = "Craft++ World";
    private const string ResourceFormat = "Craft++ Resource Cache";

    /// <summary>
    /// Never throws: any exception from path handling, compilation or archive writing becomes a
    /// failed result carrying its message. When statements is given, IR comes straight from them
    /// and source serves only for resource scanning, the stored copy and its hash; virtualFiles
    /// lets the preprocessor fetch included text by path, with a missing key giving null.
    /// </summary>
    public static CraftBuildResult Build(string inputPath, string source, string baseDirectory,
        IEnumerable<Stmt>? statements = null, IReadOnlyDictionary<string, string>? virtualFiles = null)
    {
        try
        {
            var fullPath = Path.GetFullPath(inputPath);
            // Creates the output folder up front so the archive writes below can succeed; a path
            // with no parent falls back to baseDirectory.
            Directory.CreateDirectory(Path.GetDirectoryName(fullPath) ?? baseDirectory);
            var worldName = Path.GetFileNameWithoutExtension(fullPath);
            // Outputs share the input's folder and base name, e.g. "town.src" gives "town.cpp",
            // "town.rsc" and world name "town".
            var dmbPath = Path.ChangeExtension(fullPath, ".cpp");
            var rscPath = Path.ChangeExtension(fullPath, ".rsc");
            // The 'file' literals of every included file (a project's root only lists #includes; open buffers as compiled),
            // found in the project folder, else in the FILE_DIR folders its .dme lists.
            var project = DmeProject.Load(fullPath);
            // Scans the preprocessed text, so literals inside included files count too; the
            // project's directories, resolved, are the extra search folders.
            var resources = CollectResources(new Preprocessor(source, baseDirectory, null, null,
                virtualFiles == null ? null : path => virtualFiles.TryGetValue(path, out var text) ? text : null).Process(), baseDirectory,
                project.Directories.Select(project.Resolve));
            // IR is compiled before the missing-resource check, so a compile error is thrown and
            // reported first.
            var irModule = statements == null ? CompileIr(source, baseDirectory, virtualFiles) : CraftIrCompiler.Compile(statements);
            // On missing resources nothing is written, leaving any earlier artifacts in place.
            if (resources.Missing.Count > 0)
                return new CraftBuildResult
                {
                    Success = false,
                    Output = "Missing compile-time resource file(s): " + string.Join(", ", resources.Missing),
                    MissingResources = resources.Missing
                };

            // The cache is written first; the world manifest names it only by file name, so both
            // must stay in the same folder.
            WriteResourceCache(rscPath, worldName, resources.Files);
            WriteWorldArtifact(dmbPath, worldName, source, Path.GetFileName(rscPath), irModule);
            return new CraftBuildResult
            {
                Success = true,
                Output = "Craft++ build completed: " + worldName,
                DmbPath = dmbPath,
                RscPath = rscPath
            };
        }
        catch (Exception ex)
        {
            return new CraftBuildResult { Success = false, Output = "Craft++ build failed: " + ex.Message };
        }
    }

    /// <summary>
    /// Returns null if the file is not a readable zip or lacks the source entry.
    /// </summary>
    public static string? ReadWorldSource(string dmbPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(dmbPath);
            var entry = archive.GetEntry("source/world.cc");
            if (entry == null) return null;
            using var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8);
            return reader.ReadToEnd();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null on unreadable archives, a missing entry or bad JSON.
    /// </summary>
    public static CraftIrModule? ReadIrModule(string dmbPath)
    {
        try
        {
            using var archive = ZipFile.OpenRead(dmbPath);
            var entry = archive.GetEntry("ir/module.json");
            if (entry == null) return null;
            using var reader = new StreamReader(entry.Open(), System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<CraftIrModule>(reader.ReadToEnd());
        }
        catch { return null; }
    }

    private static void WriteWorldArtifact(string path, string worldName, string source, string resourceFile,
        CraftIrModule irModule)
    {
        // ZipFile.Open in Create mode does not overwrite an existing file, so the old artifact is
        // removed first.
        if (File.Exists(path)) File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        // The source, resources and ir fields name entries written below and must match the names
        // ReadWorldSource and ReadIrModule look up; sourceSha256 is the uppercase hex SHA-256 of
        // the source's UTF-8 bytes.
        var manifest = new
        {
            format = WorldFormat,
            formatVersion = 1,
            name = worldName,
            source = "source/world.cc",
            resources = resourceFile,
            ir = "ir/module.json",
            irVersion = 1,
            sourceSha256 = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(source))),
            compiledAtUtc = DateTime.UtcNow
        };
        WriteEntry(archive, "manifest.json",
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        WriteEntry(archive, "source/world.cc", source);
        WriteEntry(archive, "ir/module.json", JsonSerializer.Serialize(irModule, new JsonSerializerOptions { WriteIndented = true }));
        WriteEntry(archive, "ir/disassembly.txt", irModule.Disassemble());
    }

    /// <summary>
    /// Each stage stops at the first error by throwing it, and Build turns that into a failed
    /// result; parser errors report their count with the first error's line and column.
    /// </summary>
    private static CraftIrModule CompileIr(string source, string baseDirectory, IReadOnlyDictionary<string, string>? virtualFiles)
    {
        var preprocessed = (virtualFiles == null
            ? new Preprocessor(source, baseDirectory)
            : new Preprocessor(source, baseDirectory, null, null,
                path => virtualFiles.TryGetValue(path, out var text) ? text : null)).Process();
        var tokens = new Lexer(preprocessed).Tokenize();
        var syntaxErrors = SyntaxValidation.ValidateTokens(tokens);
        if (syntaxErrors.Count > 0) throw syntaxErrors[0];
        var parser = new Parser(tokens);
        var ast = parser.Parse();
        if (parser.Errors.Count > 0)
            throw new ParseError($"Compile failed — {parser.Errors.Count} error(s)", parser.Errors[0].Line, parser.Errors[0].Column);
        var semantic = SemanticAnalyzer.Analyze(ast);
        if (semantic.Count > 0) throw semantic[0];
        return CraftIrCompiler.Compile(ast);
    }

    private static void WriteResourceCache(string path, string worldName, IReadOnlyList<ResourceFile> resources)
    {
        if (File.Exists(path)) File.Delete(path);
        using var archive = ZipFile.Open(path, ZipArchiveMode.Create);
        var manifest = new
        {
            format = ResourceFormat,
            formatVersion = 1,
            world = worldName,
            resources = resources.Select(resource => resource.EntryName).ToArray(),
            compiledAtUtc = DateTime.UtcNow
        };
        WriteEntry(archive, "manifest.json",
            JsonSerializer.Serialize(manifest, new JsonSerializerOptions { WriteIndented = true }));
        foreach (var resource in resources)
        {
            // Resources are stored uncompressed and copied byte for byte from disk.
            using var destination = archive.CreateEntry(resource.EntryName, CompressionLevel.NoCompression).Open();
            using var source = File.OpenRead(resource.FullPath);
            source.CopyTo(destination);
        }
    }

    private static void WriteEntry(ZipArchive archive, string name, string text)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.NoCompression);
        using var stream = entry.Open();
        // UTF-8 without a byte order mark, so text read back starts with the first source
        // character.
        using var writer = new StreamWriter(stream, new System.Text.UTF8Encoding(false));
        writer.Write(text);
    }

    /// <summary>
    /// Packs every non-skipped file under baseDirectory plus every string or path literal that ends
    /// in a resource extension. Entries are keyed by package name case-insensitively, so duplicates
    /// collapse and a literal's entry replaces a scanned file of the same name.
    /// </summary>
    private static ResourceCollection CollectResources(string source, string baseDirectory, IEnumerable<string> fileDirectories)
    {
        var result = new List<ResourceFile>();
        var missing = new List<string>();
        var root = Path.GetFullPath(baseDirectory);
        var projectFiles = new Dictionary<string, ResourceFile>(StringComparer.OrdinalIgnoreCase);
        if (Directory.Exists(root))
            foreach (var file in EnumerateProjectFiles(root))
            {
                var relative = Path.GetRelativePath(root, file);
                if (ShouldSkipProjectFile(relative)) continue;
                var packagePath = "resource/" + relative.Replace(Path.DirectorySeparatorChar, '/');
                projectFiles[packagePath] = new ResourceFile(file, packagePath);
            }

        foreach (var token in new Lexer(source).Tokenize())
        {
            if (token.Type != TokenType.StringLiteral && token.Type != TokenType.PathLiteral) continue;
            var value = token.Value.Trim();
            if (!LooksLikeResourcePath(value)) continue;
            // Packed by the name the code gives it, relative to the folder it was found in.
            var directory = new[] { root }.Concat(fileDirectories).FirstOrDefault(folder => File.Exists(Path.Combine(folder, value))) ?? root;
            var full = Path.GetFullPath(Path.IsPathRooted(value) ? value : Path.Combine(directory, value));
            if (!File.Exists(full))
            {
                missing.Add(value);
                continue;
            }
            var relative = Path.GetRelativePath(directory, full).Replace(Path.DirectorySeparatorChar, '/');
            // Files outside the chosen folder lose their path: "icons/mob.png" under root gives
            // "resource/icons/mob.png", while "../art/x.png" or a rooted path gives
            // "external/x.png".
            var package = Path.IsPathRooted(value) || relative == ".." || relative.StartsWith("../", StringComparison.Ordinal)
                ? "external/" + Path.GetFileName(full)
                : "resource/" + relative;
            projectFiles[package] = new ResourceFile(full, package);
        }
        // Sorted by entry name for a stable archive order; missing names are deduplicated ignoring
        // case.
        result.AddRange(projectFiles.Values.OrderBy(file => file.EntryName, StringComparer.OrdinalIgnoreCase));
        return new ResourceCollection(result, missing.Distinct(StringComparer.OrdinalIgnoreCase).ToArray());
    }

    /// <summary>
    /// True only for the listed extensions, compared ignoring case, so "Icon.PNG" matches but
    /// "notes.txt" does not.
    /// </summary>
    private static bool LooksLikeResourcePath(string value) =>
        Path.GetExtension(value).Length > 1 && new[]
        {
            ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".dmf", ".dmsk", ".cpf", ".cskin",
            ".dmm", ".cpm", ".cmap", ".cpi", ".cicon", ".ogg", ".wav", ".mp3", ".mid", ".midi",
            ".html", ".htm", ".css", ".js", ".ttf", ".otf", ".woff", ".woff2"
        }.Contains(Path.GetExtension(value), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A file is skipped if any path segment, including its own name, starts with '.' or is a
    /// listed build or tool folder, or if its extension is one this build writes (.cpp, .rsc) or a
    /// binary or log, so earlier outputs never end up in the cache.
    /// </summary>
    private static bool ShouldSkipProjectFile(string relativePath) =>
        relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(segment => segment.Length > 0 && segment[0] == '.' || segment.Equals("bin", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("obj", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("packages", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("TestResults", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("release-staging", StringComparison.OrdinalIgnoreCase))
        || new[] { ".cpp", ".rsc", ".exe", ".dll", ".pdb", ".log" }
            .Contains(Path.GetExtension(relativePath), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Walks the tree lazily with a stack, yielding a folder's files before descending; the order
    /// is unsorted, which CollectResources fixes by sorting.
    /// </summary>
    private static IEnumerable<string> EnumerateProjectFiles(string root)
    {
        var pending = new Stack<string>();
        pending.Push(root);
        while (pending.Count > 0)
        {
            var directory = pending.Pop();
            foreach (var file in Directory.EnumerateFiles(directory)) yield return file;
            foreach (var childDirectory in Directory.EnumerateDirectories(directory))
            {
                if (ShouldSkipProjectDirectory(Path.GetRelativePath(root, childDirectory))) continue;
                // Linked folders are not followed, so the walk cannot loop or leave root.
                if ((File.GetAttributes(childDirectory) & FileAttributes.ReparsePoint) != 0) continue;
                pending.Push(childDirectory);
            }
        }
    }

    /// <summary>
    /// Same segment rule as for files, with "publish" also pruned, so whole skipped subtrees are
    /// never entered.
    /// </summary>
    private static bool ShouldSkipProjectDirectory(string relativePath) =>
        relativePath.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Any(segment => segment.Length > 0 && segment[0] == '.' || segment.Equals("bin", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("obj", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("node_modules", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("packages", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("TestResults", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("publish", StringComparison.OrdinalIgnoreCase)
                || segment.Equals("release-staging", StringComparison.OrdinalIgnoreCase));

    private sealed record ResourceFile(string FullPath, string EntryName);

    private sealed record ResourceCollection(IReadOnlyList<ResourceFile> Files, IReadOnlyList<string> Missing);
}
