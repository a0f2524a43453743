/*
 * Extracts text from an image file with the Tesseract OCR engine, one recognition at a time for
 * all callers, on a thread-pool thread.
 */
using System.IO;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using Tesseract;
using App.Resources;

namespace AddOns;

public static class TextRecognition
{
    private static readonly SemaphoreSlim _sync = new SemaphoreSlim(1, 1);

    public static async Task<string> RecognizeTextAsync(string imagePath, CancellationToken token)
    {
        await _sync.WaitAsync(token);
        try
        {
            // Builds a new engine from the models folder on each call and disposes it, the image
            // and the page afterwards. Cancellation is checked while waiting and before the engine
            // is built, not during recognition.
            return await Task.Run(() =>
            {
                token.ThrowIfCancellationRequested();
                using TesseractEngine engine = new(Path.Combine(AppStorage.GetModelsRoot(), StringTable.GetString661()), StringTable.GetString662(), EngineMode.Default);
                using Pix image = Pix.LoadFromFile(imagePath);
                using Page page = engine.Process(image);
                return page.GetText().Trim();
            }, token);
        }
        finally
        {
            _sync.Release();
        }
    }
}
