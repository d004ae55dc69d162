using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

// The services read process-wide folders (TMPDIR and the rest), so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CleanMaster.Tests;

/// <summary>
/// Points TMPDIR, HOME, XDG_DATA_HOME and XDG_CONFIG_HOME at one fresh scratch folder before any
/// test or service runs, so nothing scans or cleans a real folder.
/// </summary>
internal static class Scratch
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cleanmaster-tests-" + Guid.NewGuid().ToString("N"));
    public static string Temp => Path.Combine(Root, "tmp");
    public static string Data => Path.Combine(Root, "data");
    public static string Config => Path.Combine(Root, "config");

    [ModuleInitializer]
    internal static void Init()
    {
        foreach (var (variable, folder) in new[] { ("TMPDIR", "tmp"), ("HOME", "home"), ("XDG_DATA_HOME", "data"), ("XDG_CONFIG_HOME", "config") })
        {
            Directory.CreateDirectory(Path.Combine(Root, folder));
            Environment.SetEnvironmentVariable(variable, Path.Combine(Root, folder));
        }
        AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(Root, true);
    }

    /// <summary>Writes a file of the given length under the scratch folder and returns its path.</summary>
    public static string WriteFile(string path, int length)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, new byte[length]);
        return path;
    }
}
