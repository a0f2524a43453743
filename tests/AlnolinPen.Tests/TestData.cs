using System.Diagnostics;
using AddOns;
using Xunit;

// The tests share one data root (AppStorage is static), so none of them run in parallel.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AlnolinPen.Tests;

/// <summary>The data root is the test output folder, marked with alnolin-pen.root as the program's folder would be.</summary>
internal static class TestData
{
    private static readonly Lazy<string> root = new(() =>
    {
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "alnolin-pen.root"), "");
        AppStorage.Initialize();
        return AppStorage.DataRoot();
    });

    public static string Root => root.Value;

    /// <summary>Copies a stand-in's build output (apphost renamed to name.exe, dll, runtimeconfig, deps) to addons/folder.</summary>
    public static void LayOutAddOn(string program, string folder)
    {
        string target = Directory.CreateDirectory(Path.Combine(Root, "addons", folder)).FullName;
        string exe = Path.Combine(target, program + ".exe");
        File.Copy(Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? program + ".exe" : program), exe, true);
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(exe, File.GetUnixFileMode(exe) | UnixFileMode.UserExecute);
        foreach (string ext in new[] { ".dll", ".runtimeconfig.json", ".deps.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, program + ext), Path.Combine(target, program + ext), true);
    }

    public static void WriteModel(string name) => Write(Path.Combine(Root, "models", name), "stand-in model");

    public static void Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
    }

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Root, "scratch", Guid.NewGuid().ToString("N"))).FullName;

    public static void Run(string program, params string[] arguments)
    {
        using Process process = Process.Start(new ProcessStartInfo(program, arguments) { RedirectStandardError = true })!;
        string error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, program + " failed: " + error);
    }
}
