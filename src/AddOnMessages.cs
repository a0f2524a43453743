/*
 * Holds fixed user-facing text for two optional add-ons, offline text assistance and offline
 * voice. Each add-on has an offer that explains how to install it and a short note on its install
 * size, that it runs on the PC, and which features work without it.
 */
namespace AddOns;

internal static class AddOnMessages
{
    /// <summary>
    /// The strings below spell out the same version number and installer file names as literal
    /// text, so changing this constant does not update them.
    /// </summary>
    internal const string Version = "1.3.0";
    internal const string LocalAiOffer =
        "Add offline text assistance when you need it. Get the Local AI add-on for version 1.3.0 from the same distributor as alnolin pen. Quit the app, run alnolin-pen-Local-AI-1.3.0-x64.exe, then reopen AI studio. The add-on finds your installed app automatically.";
    internal const string OfflineVoiceOffer =
        "Add hands-free reactions with the Offline Voice add-on for version 1.3.0. Get it from the same distributor as alnolin pen. Quit the app, run alnolin-pen-Offline-Voice-1.3.0-x64.exe, then reopen Voice & reactions. Choose your microphone and start listening.";
    internal const string LocalAiNote =
        "Separate download · about 704 MB installed. Runs on your PC without a cloud account. Drawing, OCR, text and emoji work without this add-on. Review generated text before presenting.";
    internal const string OfflineVoiceNote =
        "Separate download · about 171 MB installed. Audio is processed on your PC. Manual emoji reactions work without this add-on. AI-driven reactions also need the Local AI add-on.";
}
