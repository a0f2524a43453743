// Stand-in for the distributor's package signing: writes packages.json and its ECDSA P-256 signature packages.sig.
using System.Security.Cryptography;
using System.Text.Json;

namespace PackageSigner;

public static class Signer
{
    public const string ManifestName = "packages.json";
    public const string SignatureName = "packages.sig";

    /// <summary>
    /// Signs each (runtime id, file or folder relative to the data root); a folder stands for every
    /// file under it except the manifest and signature themselves.
    /// </summary>
    public static void Sign(string dataRoot, IEnumerable<(string Runtime, string Path)> items)
    {
        string root = Path.GetFullPath(dataRoot);
        List<(string, string, string)> entries = new();
        foreach ((string runtime, string relative) in items)
        {
            string full = Path.GetFullPath(Path.Combine(root, relative));
            IEnumerable<string> files = Directory.Exists(full)
                ? Directory.EnumerateFiles(full, "*", SearchOption.AllDirectories).Order()
                : File.Exists(full) ? new[] { full } : throw new FileNotFoundException("Nothing to sign at " + full);
            foreach (string file in files)
            {
                string path = Path.GetRelativePath(root, file).Replace('\\', '/');
                if (path is ManifestName or SignatureName) continue;
                using FileStream stream = File.OpenRead(file);
                entries.Add((runtime, path, Convert.ToHexStringLower(SHA256.HashData(stream))));
            }
        }

        Write(dataRoot, entries);
    }

    /// <summary>Writes the manifest exactly as given (paths and hashes unchecked) and signs it.</summary>
    public static void Write(string dataRoot, IEnumerable<(string Runtime, string Path, string Sha256)> entries)
    {
        byte[] manifest = JsonSerializer.SerializeToUtf8Bytes(
            new { files = entries.Select(e => new { runtime = e.Runtime, path = e.Path, sha256 = e.Sha256 }) },
            new JsonSerializerOptions { WriteIndented = true });
        using Stream pem = typeof(Signer).Assembly.GetManifestResourceStream("package-signing-key.pem")!;
        using ECDsa key = ECDsa.Create();
        key.ImportFromPem(new StreamReader(pem).ReadToEnd());
        File.WriteAllBytes(Path.Combine(dataRoot, ManifestName), manifest);
        File.WriteAllBytes(Path.Combine(dataRoot, SignatureName), key.SignData(manifest, HashAlgorithmName.SHA256));
    }

    public static int Main(string[] args)
    {
        if (args.Length < 2 || args.Skip(1).Any(a => !a.Contains('=')))
        {
            Console.Error.WriteLine("usage: PackageSigner <dataRoot> <runtimeId>=<file or folder relative to dataRoot> ...");
            return 2;
        }

        try
        {
            Sign(args[0], args.Skip(1).Select(a => (a[..a.IndexOf('=')], a[(a.IndexOf('=') + 1)..])));
            Console.WriteLine("signed " + Path.Combine(args[0], ManifestName));
            return 0;
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine(ex.Message);
            return 1;
        }
    }
}
