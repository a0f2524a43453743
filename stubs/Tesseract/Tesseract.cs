// Stand-in for the Tesseract .NET wrapper (not served by any registry here) that runs the tesseract program.
using System.Diagnostics;

namespace Tesseract;

public enum EngineMode
{
    Default
}

public sealed class TesseractEngine : IDisposable
{
    private readonly string dataPath;
    private readonly string language;

    /// <summary>
    /// The mode argument is ignored and nothing is loaded here, unlike the Tesseract wrapper, whose
    /// constructor starts the engine and throws when the language data cannot be loaded.
    /// </summary>
    public TesseractEngine(string dataPath, string language, EngineMode mode)
    {
        this.dataPath = dataPath;
        this.language = language;
    }

    public Page Process(Pix image) => new(image.FilePath, language, dataPath);

    public void Dispose()
    {
    }
}

public sealed class Pix : IDisposable
{
    private Pix(string filePath) => FilePath = filePath;

    internal string FilePath { get; }

    public static Pix LoadFromFile(string filename) =>
        File.Exists(filename) ? new Pix(Path.GetFullPath(filename)) : throw new FileNotFoundException("Image not found.", filename);

    public void Dispose()
    {
    }
}

public sealed class Page : IDisposable
{
    private readonly string imagePath;
    private readonly string language;
    private readonly string dataPath;

    internal Page(string imagePath, string language, string dataPath)
    {
        this.imagePath = imagePath;
        this.language = language;
        this.dataPath = dataPath;
    }

    /// <summary>Runs `tesseract image stdout -l language`, with the data folder only when it holds that language.</summary>
    public string GetText()
    {
        ProcessStartInfo info = new("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (string argument in new[] { imagePath, "stdout", "-l", language }) info.ArgumentList.Add(argument);
        if (File.Exists(Path.Combine(dataPath, language + ".traineddata")))
        {
            info.ArgumentList.Add("--tessdata-dir");
            info.ArgumentList.Add(dataPath);
        }

        using Process process = System.Diagnostics.Process.Start(info)!;
        Task<string> error = process.StandardError.ReadToEndAsync();
        string text = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return process.ExitCode == 0 ? text : throw new InvalidOperationException("tesseract failed: " + error.Result);
    }

    public void Dispose()
    {
    }
}
