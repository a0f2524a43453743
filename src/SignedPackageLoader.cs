/*
 * Checks that the files listed for a runtime identifier in a signed manifest under the data root
 * match their SHA-256 hashes. Identifiers that pass are remembered, so later calls for them return
 * at once. The manifest signature is checked with an ECDSA public key from an embedded resource
 * before any entry is read. ProcessRunner finds an executable, builds its start info and runs it
 * while capturing its output.
 */
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using App.Resources;

namespace AddOns;

internal static class SignedPackageLoader
{
    /// <summary>
    /// This set serves as both the cache and the lock. An identifier is added only after every
    /// check succeeds, so a failed identifier is checked again on the next call.
    /// </summary>
    private static readonly HashSet<string> Verified = new();

    internal static void LoadDefault() => VerifyAndLoad(StringTable.GetString365());
    internal static void VerifyAndLoad(string runtimeIdentifier)
    {
        lock (Verified)
        {
            if (Verified.Contains(runtimeIdentifier)) return;
            // The trailing separator keeps the prefix check below from accepting a sibling folder
            // whose name merely begins with the root's name.
            var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(AppStorage.DataRoot())) + Path.DirectorySeparatorChar;
            try
            {
                var manifest = File.ReadAllBytes(Path.Combine(root, StringTable.GetString366()));
                var signature = File.ReadAllBytes(Path.Combine(root, StringTable.GetString367()));
                using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(StringTable.GetString368()) ?? throw new InvalidDataException(StringTable.GetString369());
                using var reader = new StreamReader(stream);
                using var key = ECDsa.Create();
                key.ImportFromPem(reader.ReadToEnd());
                if (!key.VerifyData(manifest, signature, HashAlgorithmName.SHA256)) throw new InvalidDataException(StringTable.GetString370());
                using var document = JsonDocument.Parse(manifest);
                var verifiedFileCount = 0;
                foreach (var entry in document.RootElement.GetProperty(StringTable.GetString371()).EnumerateArray())
                {
                    if (entry.GetProperty(StringTable.GetString372()).GetString() != runtimeIdentifier) continue;
                    var relative = entry.GetProperty(StringTable.GetString373()).GetString()!;
                    var fullPath = Path.GetFullPath(Path.Combine(root, relative));
                    // Rejects absolute paths and any path that resolves outside the root, such as
                    // one that climbs out with parent segments.
                    if (Path.IsPathFullyQualified(relative) || !fullPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(StringTable.GetString374());
                    using var file = File.OpenRead(fullPath);
                    var hash = Convert.ToHexString(SHA256.HashData(file));
                    // Convert.ToHexString yields uppercase, so the ignore-case comparison accepts
                    // a manifest hash in either case.
                    if (!hash.Equals(entry.GetProperty(StringTable.GetString375()).GetString(), StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(StringTable.GetString376() + relative);
                    verifiedFileCount++;
                }
                // Having no entries for the identifier counts as a failure rather than as nothing
                // to check.
                if (verifiedFileCount == 0) throw new InvalidDataException(StringTable.GetString377() + runtimeIdentifier);
                Verified.Add(runtimeIdentifier);
            }
            catch (Exception ex)
            {
                // Every failure, including the checks above, is rethrown as a new exception with
                // the inner message appended.
                throw new InvalidDataException(StringTable.GetString378() + ex.Message, ex);
            }
        }
    }
}

public static class ProcessRunner
{
    /// <summary>
    /// Searches recursively and returns the first match the enumeration yields. It throws the same
    /// exception when the folder is missing as when nothing matches.
    /// </summary>
    public static string FindFile(string directory, string file) => Directory.Exists(directory) ? Directory.EnumerateFiles(directory, file, SearchOption.AllDirectories).FirstOrDefault() ?? throw new FileNotFoundException(StringTable.GetString379() + file) : throw new FileNotFoundException(StringTable.GetString379() + file);

    public static ProcessStartInfo CreateStartInfo(string executablePath, IEnumerable<string> arguments)
    {
        var info = new ProcessStartInfo(executablePath) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Path.GetDirectoryName(executablePath)! };
        foreach (var argument in arguments) info.ArgumentList.Add(argument);
        info.Environment[StringTable.GetString380()] = Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString381());
        info.Environment[StringTable.GetString382()] = Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString381());
        return info;
    }

    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(string executablePath, IEnumerable<string> arguments, CancellationToken cancellationToken)
    {
        using var process = new Process { StartInfo = CreateStartInfo(executablePath, arguments) };
        process.Start();
        // Setting the priority can throw, for instance if the process has already exited. In that
        // case the run continues at normal priority.
        try { process.PriorityClass = ProcessPriorityClass.BelowNormal; } catch { }
        // Both streams are read before waiting, so a child that fills a pipe buffer cannot stall.
        var outputTask = process.StandardOutput.ReadToEndAsync(cancellationToken);
        var errorTask = process.StandardError.ReadToEndAsync(cancellationToken);
        // On cancellation the whole process tree is killed, and WaitForExitAsync then throws
        // OperationCanceledException rather than returning.
        using var registration = cancellationToken.Register(() => { try { if (!process.HasExited) process.Kill(true); } catch { } });
        await process.WaitForExitAsync(cancellationToken);
        var exitCode = process.ExitCode;
        var output = await outputTask;
        var error = await errorTask;
        return (exitCode, output, error);
    }
}
