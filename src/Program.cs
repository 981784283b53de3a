/*
 * Runs the headless check: without a --parity-smoke argument (any case, any position) it prints
 * usage and returns 2. Otherwise it prints implemented/documented counts for three API areas, runs
 * the smoke check, prints PASS and returns 0. Any exception prints FAIL with its message and
 * returns 1.
 */
using System;
using System.Threading.Tasks;

namespace codelanguage;

/// <summary>
/// Headless start (net8.0 target only): <c>--parity-smoke</c> runs the compatibility smoke check without WPF.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        if (!Array.Exists(args, arg => string.Equals(arg, "--parity-smoke", StringComparison.OrdinalIgnoreCase)))
        {
            Console.Error.WriteLine("Usage: codelanguage --parity-smoke");
            return 2;
        }
        try
        {
            var inventory = ByondParityAudit.MeasureApiSurface();
            Console.WriteLine($"Global procedures: {inventory.GlobalProcedures.ImplementedProcedures}/{inventory.GlobalProcedures.DocumentedProcedures}");
            Console.WriteLine($"Modern type fields: {inventory.ModernTypeSurface.ImplementedFields}/{inventory.ModernTypeSurface.DocumentedFields}");
            Console.WriteLine($"Type procedures: {inventory.TypeProcedures.ImplementedFields}/{inventory.TypeProcedures.DocumentedFields}");
            // PASS is printed only after this completes without throwing.
            await ByondHeadlessSmoke.VerifyAsync();
            Console.WriteLine("PASS");
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("FAIL: " + ex.Message);
            return 1;
        }
    }
}
