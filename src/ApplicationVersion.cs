/*
 * Builds the product name and version text, taking the version from the informational version
 * attribute, then a version.txt beside the assembly, then the assembly version, and finally 0.1.0.
 */
using System.Reflection;
using System.IO;

namespace codelanguage;

public static class ApplicationVersion
{
    public static string ProductName => "Craft++";

    public static string DisplayVersion
    {
        get
        {
            var assembly = typeof(ApplicationVersion).Assembly;
            var informational = assembly
                .GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion;
            if (!string.IsNullOrWhiteSpace(informational))
                return informational;

            try
            {
                // An empty Location, as in single-file builds, gives no directory and skips the
                // file; read errors also fall through to the assembly version.
                var directory = Path.GetDirectoryName(assembly.Location);
                if (!string.IsNullOrEmpty(directory))
                {
                    var versionPath = Path.Combine(directory, "version.txt");
                    if (File.Exists(versionPath))
                    {
                        var text = File.ReadAllText(versionPath).Trim();
                        if (!string.IsNullOrEmpty(text))
                            return text;
                    }
                }
            }
            catch { }

            return assembly.GetName().Version?.ToString() ?? "0.1.0";
        }
    }

    public static string DisplayName => $"{ProductName} {DisplayVersion}";
}
