// Plain stand-in for the Offline Voice engine add-on (offline-voice.exe): takes the options SpeechRecorder
// passes (-m model -f wav -l lang -t n -nt -otxt -of out), hands the 16 kHz mono WAV to Debian's
// pocketsphinx_continuous (US English whatever -l says) and writes its words to "<out>.txt".
using System.Diagnostics;

string? Option(string name) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : null;

string? model = Option("-m"), wave = Option("-f"), output = Option("-of");
if (model is null || !File.Exists(model))
{
    Console.Error.WriteLine("offline-voice: model file not found: " + model);
    return 1;
}

if (wave is null || !File.Exists(wave))
{
    Console.Error.WriteLine("offline-voice: audio file not found: " + wave);
    return 1;
}

ProcessStartInfo info = new("pocketsphinx_continuous") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
info.ArgumentList.Add("-infile");
info.ArgumentList.Add(wave);
string words, log;
try
{
    using Process process = Process.Start(info)!;
    Task<string> error = process.StandardError.ReadToEndAsync();
    words = string.Join(" ", process.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    process.WaitForExit();
    log = error.Result;
    if (process.ExitCode != 0)
    {
        Console.Error.WriteLine("offline-voice: pocketsphinx_continuous failed: " + log[^Math.Min(log.Length, 400)..]);
        return 1;
    }
}
catch (System.ComponentModel.Win32Exception ex)
{
    Console.Error.WriteLine("offline-voice: cannot run pocketsphinx_continuous (install pocketsphinx, pocketsphinx-en-us): " + ex.Message);
    return 1;
}

if (output is null) Console.WriteLine(words);
else File.WriteAllText(output + ".txt", words);
return 0;
