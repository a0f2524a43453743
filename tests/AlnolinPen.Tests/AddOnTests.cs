using System.Text;
using AddOns;
using App.Resources;
using PackageSigner;
using Xunit;

namespace AlnolinPen.Tests;

/// <summary>
/// Signed manifests and the add-ons through the stand-ins. VerifyAndLoad remembers each runtime id it
/// has verified, so every case that must fail uses an id of its own.
/// </summary>
public class AddOnTests
{
    private static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Reading TestData.Root sets AppStorage up on first use, so every test in this class works in
    /// the same data root.
    /// </summary>
    private readonly string root = TestData.Root;

    [Fact]
    public void SignedManifestPasses()
    {
        TestData.Write(Path.Combine(root, "pkg", "good", "a.bin"), "a");
        // Signer.Sign takes runtime id and relative path pairs, and a path may name a whole
        // folder; the test passes when VerifyAndLoad returns without throwing.
        Signer.Sign(root, new[] { ("pen-test-good", "pkg/good") });
        SignedPackageLoader.VerifyAndLoad("pen-test-good");
    }

    [Fact]
    public void BadManifestsFail()
    {
        string file = Path.Combine(root, "pkg", "bad.bin");
        TestData.Write(file, "original");
        Signer.Sign(root, new[] { ("pen-test-changed", "pkg/bad.bin") });
        // The file changes after its hash was signed, and the reason is expected to end with the
        // same relative path that was signed.
        File.WriteAllText(file, "changed");
        Fails("pen-test-changed", StringTable.GetString376() + "pkg/bad.bin");

        // Write takes a ready hash instead of computing one, which lets the entry point outside
        // the root through "../"; that reason carries no path.
        Signer.Write(root, new[] { ("pen-test-outside", "../x", new string('0', 64)) });
        Fails("pen-test-outside", StringTable.GetString374());

        Signer.Sign(root, new[] { ("pen-test-other", "pkg/bad.bin") });
        // Only pen-test-other was signed, so asking for another id gives the reason for an absent
        // id followed by that id.
        Fails("pen-test-none", StringTable.GetString377() + "pen-test-none");

        // A manifest edited after signing: the signature no longer matches.
        string manifest = Path.Combine(root, "packages.json");
        // The id is renamed in the signed manifest text itself, so the id exists but the signature
        // check fails.
        File.WriteAllText(manifest, File.ReadAllText(manifest).Replace("pen-test-other", "pen-test-edited"));
        Fails("pen-test-edited", StringTable.GetString370());
    }

    /// <summary>
    /// The whole message must match: the common prefix followed by the given reason.
    /// </summary>
    private static void Fails(string runtime, string reason) =>
        Assert.Equal(StringTable.GetString378() + reason, Assert.Throws<InvalidDataException>(() => SignedPackageLoader.VerifyAndLoad(runtime)).Message);

    [Fact]
    public async Task LocalAiAnswersThroughTheStandIn()
    {
        TestData.LayOutAddOn("local-ai-server", "local-ai");
        TestData.WriteModel("local-ai.gguf");
        // The add-on folder and the model file are signed as two entries under the same runtime
        // id.
        Signer.Sign(root, new[] { ("pen-local-ai", "addons/local-ai"), ("pen-local-ai", "models/local-ai.gguf") });
        // Without an argument the check looks at the data root laid out above; null means nothing
        // is missing.
        Assert.Null(LocalServerClient.CheckPrerequisites());
        using LocalServerClient client = new();
        Assert.Equal("Hello from the tests, ünïcode too", await client.CompleteAsync("Repeat the text.", "Hello from the tests, ünïcode too", None));
        // A model's thinking block is stripped from the reply.
        Assert.Equal("Hello", await client.CompleteAsync("Repeat the text.", "<think>\nplan it\n</think>\nHello ", None));
    }

    [Fact]
    public async Task LocalAiRefusesWithoutAddOnOrModel()
    {
        string folder = TestData.NewFolder();
        Assert.Equal(StringTable.GetString386(), LocalServerClient.CheckPrerequisites(folder));
        TestData.Write(Path.Combine(folder, "addons", "local-ai", "local-ai-server.exe"), "");
        // Adding the executable changes the message, but adding the model leaves it the same, so
        // the two files in an unsigned scratch folder are still not enough.
        Assert.Equal(StringTable.GetString389(), LocalServerClient.CheckPrerequisites(folder));
        TestData.Write(Path.Combine(folder, "models", "local-ai.gguf"), "");
        Assert.Equal(StringTable.GetString389(), LocalServerClient.CheckPrerequisites(folder));

        string model = Path.Combine(root, "models", "local-ai.gguf");
        // Tests run one at a time on the shared root, so the model signed by another test may be
        // there; deleting it must make the request fail.
        if (File.Exists(model)) File.Delete(model);
        using LocalServerClient client = new();
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.CompleteAsync("Repeat the text.", "Hello", None));
    }

    [Fact]
    public async Task OfflineVoiceTranscribesSpeech()
    {
        TestData.LayOutAddOn("offline-voice", "offline-voice");
        TestData.WriteModel("offline-voice.bin");
        Signer.Sign(root, new[] { ("pen-offline-voice", "addons/offline-voice"), ("pen-offline-voice", "models/offline-voice.bin") });
        string folder = TestData.NewFolder(), spoken = Path.Combine(folder, "spoken.wav"), wave = Path.Combine(folder, "16k.wav");
        // espeak-ng and sox must be on the PATH. The speech is converted to 16 kHz, mono, 16-bit,
        // and Run fails the test on any non-zero exit.
        TestData.Run("espeak-ng", "-v", "en-us", "-s", "150", "-w", spoken, "the weather is cold");
        TestData.Run("sox", spoken, "-r", "16000", "-c", "1", "-b", "16", wave);
        Assert.Null(SpeechRecorder.GetSetupError());

        string text = await SpeechRecorder.TranscribeFileAsync(wave, "en", None);
        // Only two words are checked, ignoring case, so punctuation or capitals in the transcript
        // do not matter.
        Assert.Contains("weather", text, StringComparison.OrdinalIgnoreCase);
        Assert.Contains("cold", text, StringComparison.OrdinalIgnoreCase);

        // The engine's own failure (no model) surfaces as an exception carrying its message.
        File.Delete(Path.Combine(root, "models", "offline-voice.bin"));
        InvalidOperationException error = await Assert.ThrowsAsync<InvalidOperationException>(() => SpeechRecorder.TranscribeFileAsync(wave, "en", None));
        Assert.Contains("model", error.Message);
    }

    [Fact]
    public void FindFileSearchesSubfoldersOrThrows()
    {
        string folder = TestData.NewFolder(), nested = Path.Combine(folder, "bin", "tool.exe");
        Assert.Throws<FileNotFoundException>(() => ProcessRunner.FindFile(Path.Combine(folder, "missing"), "tool.exe"));
        // A missing folder and a folder without the file both throw the same exception.
        Assert.Throws<FileNotFoundException>(() => ProcessRunner.FindFile(folder, "tool.exe"));
        TestData.Write(nested, "");
        // The file sits one level down in bin, and the full path of the match is returned.
        Assert.Equal(nested, ProcessRunner.FindFile(folder, "tool.exe"));
    }

    [Fact]
    public void OfflineVoiceSetupErrorWithoutEngineOrModel()
    {
        string folder = TestData.NewFolder();
        Assert.Equal(StringTable.GetString392(), SpeechRecorder.GetSetupError(folder));
        TestData.Write(Path.Combine(folder, "addons", "offline-voice", "bin", "offline-voice.exe"), "");
        // The executable is placed under a bin subfolder and the setup error changes, which
        // matches FindFile searching subfolders.
        Assert.Equal(StringTable.GetString394(), SpeechRecorder.GetSetupError(folder));
    }

    // ocr-sample.png: convert -size 360x60 -background white -fill black -font DejaVu-Sans -pointsize 32
    // -gravity center label:"Hello Alnolin Pen" -depth 8 -type Grayscale -strip ocr-sample.png
    [Fact]
    public async Task TextRecognitionReadsCommittedImage()
    {
        string text = await TextRecognition.RecognizeTextAsync(Path.Combine(AppContext.BaseDirectory, "ocr-sample.png"), None);
        // The comparison is exact, so the result must hold just the one line with no whitespace
        // around it.
        Assert.Equal("Hello Alnolin Pen", text);
    }
}
