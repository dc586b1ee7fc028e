/*
 * Generates a batch script that installs a list of apps with either winget or Chocolatey.
 * WriteScript checks that the chosen tool exists, emits one install command per app, tallies
 * outcomes in batch variables and prints a summary; the caller then passes the returned path to
 * Open.
 */
using System;
using System.IO;
using System.Text;
using TweakDeck.Data;

namespace TweakDeck.Services
{
    public static class Installer
    {
        /// Writes a batch script that installs the apps over the network and
        /// returns its path. The script deletes itself when it finishes.
        public static string WriteScript(System.Collections.Generic.IEnumerable<AppDef> apps, bool useChocolatey)
        {
            var sb = new StringBuilder();
            sb.AppendLine("@echo off");
            sb.AppendLine("setlocal");
            sb.AppendLine("title TweakDeck - installing apps");

            // Example: three Chocolatey apps, one with no package and one failing, end with "1
            // completed, 1 need attention, 1 skipped".
            sb.AppendLine("set /a installed=0, attention=0, skipped=0");

            if (useChocolatey)
            {
                sb.AppendLine("where choco >nul 2>&1");
                // True when where returned an errorlevel below 1, meaning choco was found.
                sb.AppendLine("if not errorlevel 1 goto haschoco");
                sb.AppendLine("echo Chocolatey is not installed yet. Installing it first...");
                sb.AppendLine(
                    "powershell -NoProfile -InputFormat None -ExecutionPolicy Bypass -Command " +
                    "\"[System.Net.ServicePointManager]::SecurityProtocol = 3072; " +
                    "iex ((New-Object System.Net.WebClient).DownloadString('https://community.chocolatey.org/install.ps1'))\"");
                // A fresh install is not yet on this console's PATH, so its bin folder is appended
                // before checking again.
                sb.AppendLine("set \"PATH=%PATH%;%ALLUSERSPROFILE%\\chocolatey\\bin\"");
                sb.AppendLine("where choco >nul 2>&1");
                sb.AppendLine("if errorlevel 1 (");
                sb.AppendLine("  echo Chocolatey setup failed. No apps were installed.");
                // Jumping to finish skips every install and the summary but still pauses and
                // deletes the script.
                sb.AppendLine("  goto finish");
                sb.AppendLine(")");
                sb.AppendLine(":haschoco");
            }
            else
            {
                sb.AppendLine("where winget >nul 2>&1");
                sb.AppendLine("if errorlevel 1 (");
                sb.AppendLine("  echo Winget is unavailable. Install or update App Installer from the Microsoft Store.");
                sb.AppendLine("  goto finish");
                sb.AppendLine(")");
            }

            foreach (var a in apps)
            {
                if (!useChocolatey)
                {
                    // -e makes winget match the id exactly; the agreement flags stop it prompting
                    // partway through.
                    sb.AppendLine($"winget install --id {a.Winget} -e --accept-package-agreements --accept-source-agreements");
                }
                else
                {
                    if (a.Choco == null)
                    {
                        // Apps without a Chocolatey package count as skipped and get no exit-code
                        // check.
                        sb.AppendLine($"echo Skipped {a.Name}: no Chocolatey package listed");
                        sb.AppendLine("set /a skipped+=1");
                        continue;
                    }
                    sb.AppendLine($"choco install {a.Choco} -y");
                }

                // Both tools print their own success or failure. This only keeps
                // the aggregate summary honest without stealing their output.
                sb.AppendLine("if not \"%errorlevel%\"==\"0\" (");
                // The condition compares the exit code as text, so negative codes, which "if
                // errorlevel 1" would miss, also land here.
                sb.AppendLine($"  echo Review the result for {a.Name} above.");
                sb.AppendLine("  set /a attention+=1");
                sb.AppendLine(") else (");
                sb.AppendLine("  set /a installed+=1");
                sb.AppendLine(")");
            }

            sb.AppendLine("echo.");
            sb.AppendLine("echo %installed% completed, %attention% need attention, %skipped% skipped.");
            sb.AppendLine(":finish");
            sb.AppendLine("pause");
            // %~f0 expands to the script's own full path, so it removes itself once the user
            // dismisses the pause.
            sb.AppendLine("del \"%~f0\"");

            var path = Path.Combine(Path.GetTempPath(), $"tweakdeck-{Guid.NewGuid():N}.bat");
            // The GUID name plus CreateNew means an existing file is never overwritten; creation
            // throws instead.
            using (var stream = new FileStream(path, FileMode.CreateNew))
            using (var writer = new StreamWriter(stream))
                writer.Write(sb.ToString());
            return path;
        }

        public static void Open(string scriptPath)
        {
            // UseShellExecute lets Windows start the .bat through its file association.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(scriptPath)
            {
                UseShellExecute = true,
            });
        }
    }
}
