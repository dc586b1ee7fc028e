using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace TweakDeck.Services;

/// Programs that Windows has registered for uninstall, read from the
/// same registry locations that back the Apps & Features settings page.
public sealed class InstalledProgram
{
    public string DisplayName { get; init; }
    public string Publisher { get; init; }
    public string Version { get; init; }
    public string UninstallCommand { get; init; }   // the raw UninstallString
}

public static class Uninstaller
{
    /// Every installed program there is an uninstaller for. Entries that
    /// are flagged SystemComponent are left out.
    public static List<InstalledProgram> ListInstalled()
    {
        var locations = new (RegistryKey Root, string Path)[]
        {
            (Registry.LocalMachine, @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
            (Registry.CurrentUser,  @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"),
        };

        // Keyed by display name, ignoring case. With HKLM listed first, a machine-wide entry wins
        // over a per-user one with the same name.
        var found = new Dictionary<string, InstalledProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (var (root, path) in locations)
        {
            using var parent = root.OpenSubKey(path);
            if (parent is null) continue;

            foreach (var name in parent.GetSubKeyNames())
            {
                using var key = parent.OpenSubKey(name);
                if (key is null) continue;

                // Hidden plumbing that cannot be uninstalled on its own.
                if (key.GetValue("SystemComponent") is int sys && sys == 1) continue;

                // Both the name and the uninstall command must be non-blank strings, or the entry
                // cannot be shown or run.
                if (key.GetValue("DisplayName") is not string display
                    || key.GetValue("UninstallString") is not string uninstall
                    || string.IsNullOrWhiteSpace(display) || string.IsNullOrWhiteSpace(uninstall))
                    continue;

                // The same program is sometimes registered in both HKLM and
                // HKCU. The machine-wide one is the one worth removing.
                if (found.ContainsKey(display)) continue;

                found[display] = new InstalledProgram
                {
                    DisplayName = display,
                    Publisher = key.GetValue("Publisher") as string ?? "",
                    Version = key.GetValue("DisplayVersion") as string ?? "",
                    UninstallCommand = uninstall,
                };
            }
        }

        // Sorted by display name with the default culture comparison.
        return found.Values.OrderBy(p => p.DisplayName).ToList();
    }

    /// Runs the program's own uninstaller, which shows its own UI.
    public static void Run(InstalledProgram program)
    {
        // The whole command is wrapped in quotes after /c, so cmd strips that outer pair and runs
        // the command as written in the registry, arguments included.
        var info = new ProcessStartInfo("cmd.exe", $"/c \"{program.UninstallCommand}\"")
        {
            UseShellExecute = false,
            CreateNoWindow = false,
        };

        using var proc = Process.Start(info)!;
        // Blocks the calling thread until the uninstaller exits.
        proc.WaitForExit();

        // 0, 1641 (reboot started) and 3010 (reboot required) all mean success for an uninstaller.
        if (proc.ExitCode != 0 && proc.ExitCode != 3010 && proc.ExitCode != 1641)
            throw new InvalidOperationException($"The uninstaller exited with code {proc.ExitCode}.");
    }
}
