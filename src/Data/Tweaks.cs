using System.Collections.Generic;
using System.Text.Json;
using Microsoft.Win32;

namespace TweakDeck.Data;

public static class Tweaks
{
    /// <summary>
    /// Most tweaks share this key, so it is named once.
    /// </summary>
    private const string Advanced = @"Software\Microsoft\Windows\CurrentVersion\Explorer\Advanced";

    /// <summary>
    /// on and off are the numbers written, not flags. For HideFileExt, writing 0 shows extensions,
    /// so on is 0.
    /// </summary>
    public static readonly IReadOnlyList<TweakDef> All =
    [
        Dword("Show file name extensions", "File Explorer", "Show extensions such as .exe and .txt on every file.",
            Advanced, "HideFileExt", on: 0, off: 1),
        Dword("Show hidden files", "File Explorer", "Show files and folders that are marked hidden.",
            Advanced, "Hidden", on: 1, off: 2),
        Dword("Open File Explorer to This PC", "File Explorer", "Open new File Explorer windows on This PC instead of Home.",
            Advanced, "LaunchTo", on: 1, off: 2),
        Dword("Hide the Task View button", "Taskbar", "Remove the Task View button from the taskbar.",
            Advanced, "ShowTaskViewButton", on: 0, off: 1),
        Dword("Align taskbar icons to the left", "Taskbar", "Move the Start button and taskbar icons to the left edge.",
            Advanced, "TaskbarAl", on: 0, off: 1, minimumBuild: 22000),
        Dword("Add End task to the taskbar", "Taskbar", "Offer End task when you right-click an app on the taskbar.",
            Advanced + @"\TaskbarDeveloperSettings", "TaskbarEndTask", on: 1, off: 0, minimumBuild: 22631),
        Dword("Hide recently opened items", "Start", "Stop listing recent files in Start, Jump Lists and File Explorer.",
            Advanced, "Start_TrackDocs", on: 0, off: 1),
        Dword("Hide suggestions in Start", "Start", "Stop Start from showing suggested apps.",
            @"Software\Microsoft\Windows\CurrentVersion\ContentDeliveryManager", "SubscribedContent-338388Enabled", on: 0, off: 1),
    ];

    /// <summary>
    /// A DWORD value under HKEY_CURRENT_USER that is on when it holds the on number; a missing
    /// value is off. The original is the number as it was, or null when the value did not exist,
    /// so Undo writes the number back or deletes the value again.
    /// </summary>
    private static TweakDef Dword(string name, string category, string description, string path, string value,
        int on, int off, int minimumBuild = 0) => new()
    {
        Name = name,
        Category = category,
        Description = description,
        MinimumWindowsBuild = minimumBuild,
        IsOn = () => Read(path, value) == on,
        Set = state => Write(path, value, state ? on : off),
        CaptureOriginal = () => JsonSerializer.SerializeToElement(Read(path, value)),
        RestoreOriginal = original =>
        {
            // A number means the value existed at capture. A serialized null means it was missing,
            // so it is deleted again.
            if (original.ValueKind == JsonValueKind.Number) { Write(path, value, original.GetInt32()); return; }
            using var key = Registry.CurrentUser.OpenSubKey(path, writable: true);
            // If the key is gone there is nothing to delete, and a missing value does not throw.
            key?.DeleteValue(value, throwOnMissingValue: false);
        },
    };

    private static int? Read(string path, string value)
    {
        using var key = Registry.CurrentUser.OpenSubKey(path);
        // A missing key, a missing value or a non-DWORD value all read as null, which IsOn counts
        // as off.
        return key?.GetValue(value) as int?;
    }

    private static void Write(string path, string value, int number)
    {
        // CreateSubKey opens the key or creates the whole path, so Set works on a key that does
        // not exist yet.
        using var key = Registry.CurrentUser.CreateSubKey(path);
        key.SetValue(value, number, RegistryValueKind.DWord);
    }
}
