using System.Collections.Generic;

namespace TweakDeck.Data;

public static class AppCatalog
{
    /// <summary>
    /// Each entry is name, category, description, winget id and Chocolatey package. An app with a
    /// null Chocolatey package is skipped by the Chocolatey script, as InstallerTests checks.
    /// </summary>
    public static readonly IReadOnlyList<AppDef> All =
    [
        new("Firefox", "Browsers", "Mozilla's open-source web browser.", "Mozilla.Firefox", "firefox"),
        new("Google Chrome", "Browsers", "Google's web browser.", "Google.Chrome", "googlechrome"),
        new("7-Zip", "Utilities", "File archiver for 7z, ZIP, RAR and more.", "7zip.7zip", "7zip"),
        new("Everything", "Utilities", "Finds files by name instantly.", "voidtools.Everything", "everything"),
        new("PowerToys", "Utilities", "Microsoft's utilities for power users.", "Microsoft.PowerToys", "powertoys"),
        new("VLC media player", "Media", "Plays most video and audio formats.", "VideoLAN.VLC", "vlc"),
        new("Audacity", "Media", "Records and edits audio.", "Audacity.Audacity", "audacity"),
        new("Visual Studio Code", "Development", "Microsoft's code editor.", "Microsoft.VisualStudioCode", "vscode"),
        new("Git", "Development", "Distributed version control.", "Git.Git", "git"),
        new("Notepad++", "Development", "Lightweight text and code editor.", "Notepad++.Notepad++", "notepadplusplus"),
    ];
}
