/*
 * Captures microphone audio, cuts it into six-second chunks and hands each one to an external
 * recognizer process, reporting progress through onState and recognized text through onText. Start
 * checks engine, model and devices before opening the device. The DataAvailable handler fills a
 * buffer shared under bufferLock and launches TranscribeChunkAsync, whose transcribing flag keeps
 * at most one chunk in flight. Stop and Dispose cancel pending work and release the device.
 */
using App.Resources;
using NAudio.Wave;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AddOns;

/// <summary>Microphone recording and an external speech-recognition program. It transcribes on the PC itself, with no online API.</summary>
public sealed class SpeechRecorder : IDisposable
{
    private readonly Action<string> reportState;
    private readonly Action<string> reportText;
    private WaveInEvent? recorder;
    private MemoryStream buffer = new();
    private readonly object bufferLock = new();
    private CancellationTokenSource? cancellation;
    private bool transcribing;
    public SpeechRecorder(Action<string> onState, Action<string> onText)
    {
        reportState = onState;
        reportText = onText;
    }
    /// <summary>
    /// List position i is the device number, matching the microphone index Start expects.
    /// </summary>
    public static List<string> GetInputDeviceNames() => Enumerable.Range(0, WaveIn.DeviceCount).Select(i => WaveIn.GetCapabilities(i).ProductName).ToList();
    public void Start(int microphone, string language)
    {
        if (IsRecording()) return;
        string? missing = GetSetupError();
        if (missing != null) throw new InvalidOperationException(missing + StringTable.GetString395());
        SignedPackageLoader.VerifyAndLoad(StringTable.GetString19());
        // This check precedes the clamp below because Math.Clamp throws when its maximum,
        // DeviceCount - 1, is below 0.
        if (WaveIn.DeviceCount == 0) throw new InvalidOperationException(StringTable.GetString396());
        ProcessRunner.FindFile(Path.Combine(AppStorage.DataRoot(), StringTable.GetString383(), StringTable.GetString390()), StringTable.GetString391());
        if (!File.Exists(Path.Combine(AppStorage.GetModelsRoot(), StringTable.GetString393()))) throw new FileNotFoundException(StringTable.GetString397());
        cancellation = new();
        // Out-of-range numbers are clamped, so microphone 5 with two devices opens device 1. The
        // format is 16 kHz, 16-bit mono, which is 32000 bytes per second.
        recorder = new WaveInEvent { DeviceNumber = Math.Clamp(microphone, 0, WaveIn.DeviceCount - 1), WaveFormat = new(16000, 16, 1), BufferMilliseconds = 100 };
        // Once the buffer reaches 192000 bytes (six seconds at that rate) it is cleared. Its
        // contents become a chunk only if no transcription is running, so audio arriving during a
        // transcription is dropped rather than queued.
        recorder.DataAvailable += (_, e) => { byte[]? chunk = null; lock (bufferLock) { buffer.Write(e.Buffer, 0, e.BytesRecorded); if (buffer.Length >= 16000 * 2 * 6) { if (!transcribing) { chunk = buffer.ToArray(); transcribing = true; } buffer.SetLength(0); } } if (chunk != null) _ = TranscribeChunkAsync(chunk, language, cancellation!.Token); };
        recorder.RecordingStopped += (_, e) => { if (e.Exception != null) reportState(StringTable.GetString663() + e.Exception.Message); };
        // On failure Stop resets recorder to null, so IsRecording is false again before the
        // exception propagates.
        try { recorder.StartRecording(); reportState(StringTable.GetString398()); }
        catch { Stop(); throw; }
    }
    private async Task TranscribeChunkAsync(byte[] audio, string language, CancellationToken token)
    {
        string path = Path.Combine(AppStorage.GetDataFolder(), StringTable.GetString381(), Guid.NewGuid() + StringTable.GetString664());
        try
        {
            double sum = 0;
            // Sums squares of the 16-bit samples, each scaled to the range -1 to 1, for a root
            // mean square.
            for (int i = 0; i + 1 < audio.Length; i += 2) { double sample = BitConverter.ToInt16(audio, i) / 32768.0; sum += sample * sample; }
            // Chunks below 0.008 RMS skip the recognizer; samples all of magnitude 164 give about
            // 0.005. The Max avoids dividing by zero, and returning here still runs the finally
            // block.
            if (Math.Sqrt(sum / Math.Max(1, audio.Length / 2)) < .008) return;
            using (var writer = new WaveFileWriter(path, new(16000, 16, 1))) writer.Write(audio, 0, audio.Length);
            // The cancellation check drops text that arrives after Stop.
            reportState(StringTable.GetString665()); string text = await TranscribeFileAsync(path, language, token); if (!string.IsNullOrWhiteSpace(text)) { token.ThrowIfCancellationRequested(); reportText(text); } reportState(StringTable.GetString398());
        }
        catch (OperationCanceledException) { }
        catch (Exception ex) { AppStorage.LogError(ex); reportState(StringTable.GetString666() + ex.Message); }
        finally
        {
            // Removes the temporary wave file and the recognizer's output file beside it; delete
            // errors are ignored.
            try { if (File.Exists(path)) File.Delete(path); if (File.Exists(path + StringTable.GetString667())) File.Delete(path + StringTable.GetString667()); } catch { }
            // Clearing the flag under the lock on every exit path, silent or failed, lets the next
            // full buffer be sent.
            lock (bufferLock) transcribing = false;
        }
    }
    public static async Task<string> TranscribeFileAsync(string wavePath, string language, CancellationToken token)
    {
        SignedPackageLoader.VerifyAndLoad(StringTable.GetString19());
        var result = await ProcessRunner.RunAsync(ProcessRunner.FindFile(Path.Combine(AppStorage.DataRoot(), StringTable.GetString383(), StringTable.GetString390()), StringTable.GetString391()), new[] { StringTable.GetString644(), Path.Combine(AppStorage.GetModelsRoot(), StringTable.GetString393()), StringTable.GetString668(), wavePath, StringTable.GetString669(), language, StringTable.GetString650(), StringTable.GetString651(), StringTable.GetString670(), StringTable.GetString671(), StringTable.GetString672(), wavePath }, token);
        // On a nonzero exit code, only the last 400 characters of the error output go into the
        // exception message.
        if (result.ExitCode != 0) throw new InvalidOperationException(StringTable.GetString673() + result.Error[^Math.Min(result.Error.Length, 400)..]);
        // The output file written beside the wave file is preferred; the standard output is the
        // fallback.
        return File.Exists(wavePath + StringTable.GetString667()) ? File.ReadAllText(wavePath + StringTable.GetString667()).Trim() : result.Output.Trim();
    }
    public void Stop() { cancellation?.Cancel(); if (recorder != null) { recorder.StopRecording(); recorder.Dispose(); recorder = null; } lock (bufferLock) buffer.SetLength(0); reportState(StringTable.GetString399()); }
    public bool IsRecording() => recorder != null;
    public static string? GetSetupError(string? dir = null)
    {
        dir ??= AppStorage.DataRoot();
        // With the default dir, the model path is the same one Start and TranscribeFileAsync use.
        string engine = Path.Combine(dir, StringTable.GetString383(), StringTable.GetString390()), model = Path.Combine(dir, StringTable.GetString387(), StringTable.GetString393());
        // Returns a message when the engine folder is missing or no file matches the pattern in it
        // or its subfolders; null means a non-empty model file is present too.
        if (!Directory.Exists(engine) || !Directory.EnumerateFiles(engine, StringTable.GetString391(), SearchOption.AllDirectories).Any()) return StringTable.GetString392();
        return new FileInfo(model).Exists && new FileInfo(model).Length > 0 ? null : StringTable.GetString394();
    }
    /// <summary>
    /// Stop runs first so the device is released before the buffer and token source are disposed.
    /// </summary>
    public void Dispose() { Stop(); buffer.Dispose(); cancellation?.Dispose(); }
}
