/*
 * Finds the data root once in Initialize and builds every storage path from it, so GetDataFolder,
 * GetModelsRoot and the helpers that use them give the intended locations only after Initialize
 * has run. Around that layout it reads and writes JSON, appends timestamped log lines and copies
 * imported files under fresh names.
 */
using System;
using System.IO;
using System.Text.Json;
using App.Resources;

namespace AddOns;

public static class AppStorage
{
    private static string dataRoot = StringTable.GetString33();
    public static JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    /// <summary>
    /// Picks which of two folder names GetDataFolder appends to the root; only Initialize sets it.
    /// </summary>
    private static bool alternateFolder;
    public static string DataRoot() => dataRoot;
    private static void SetDataRoot(string value) => dataRoot = value;
    public static string GetDataFolder() => Path.Combine(DataRoot(), alternateFolder ? StringTable.GetString437() : StringTable.GetString436());
    public static string GetModelsRoot() => Path.Combine(DataRoot(), StringTable.GetString387());
    public static void Initialize(bool useAlternateFolder = false)
    {
        alternateFolder = useAlternateFolder;
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory is not null && !File.Exists(Path.Combine(directory.FullName, StringTable.GetString438()))) directory = directory.Parent;
        SetDataRoot(directory?.FullName ?? AppContext.BaseDirectory);
        // CreateDirectory does nothing for folders that already exist, so calling Initialize again
        // does not fail on them.
        foreach (var folder in new[] { GetDataFolder(), Path.Combine(GetDataFolder(), StringTable.GetString439()), Path.Combine(GetDataFolder(), StringTable.GetString305()), Path.Combine(GetDataFolder(), StringTable.GetString381()), Path.Combine(GetDataFolder(), StringTable.GetString9()), Path.Combine(GetDataFolder(), StringTable.GetString80()) }) Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable(StringTable.GetString380(), Path.Combine(GetDataFolder(), StringTable.GetString381()));
        Environment.SetEnvironmentVariable(StringTable.GetString382(), Path.Combine(GetDataFolder(), StringTable.GetString381()));
    }
    public static T LoadJson<T>(string path, T fallback)
    {
        // A missing file, a JSON null, or any read or parse error all yield fallback, and errors
        // are logged.
        try { return !File.Exists(path) ? fallback : JsonSerializer.Deserialize<T>(File.ReadAllText(path)) ?? fallback; }
        catch (Exception ex) { LogError(ex); return fallback; }
    }
    public static void SaveJson<T>(string path, T value)
    {
        // Writes a sibling temporary file, then moves it over the target with overwrite, so a
        // failed write leaves the previous file in place instead of a half-written one.
        var tmp=path+StringTable.GetString134();Directory.CreateDirectory(Path.GetDirectoryName(path)!);File.WriteAllText(tmp,JsonSerializer.Serialize(value,JsonOptions));File.Move(tmp,path,true);
    }
    public static void LogError(Exception? error)
    {
        // Logging failures are swallowed so logging never throws into the caller.
        try { File.AppendAllText(Path.Combine(GetDataFolder(), StringTable.GetString9(), StringTable.GetString10()), $"{DateTime.Now}{StringTable.GetString28()}{error}{Environment.NewLine}"); }
        catch { }
    }
    public static void LogInfo(string message)
    {
        try { File.AppendAllText(Path.Combine(GetDataFolder(), StringTable.GetString9(), StringTable.GetString440()), DateTime.Now.ToString(StringTable.GetString441()) + StringTable.GetString28() + message + Environment.NewLine); } catch { }
    }
    public static string ImportFile(string source)
    {
        // Files over 31457280 bytes (30 MiB) are refused; the copy gets a GUID-based name plus the
        // source extension lowercased, so photo.PNG ends in .png.
        if(new FileInfo(source).Length>31457280)throw new InvalidOperationException(StringTable.GetString442());var name=Guid.NewGuid().ToString(StringTable.GetString443())+Path.GetExtension(source).ToLowerInvariant();var target=Path.Combine(GetDataFolder(),StringTable.GetString439(),name);File.Copy(source,target);return target;
    }
}
