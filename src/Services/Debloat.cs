/*
 * Detects and removes a fixed list of preinstalled Store app packages by running PowerShell for
 * all users. FindInstalled filters the Known list against installed package names, and a caller
 * hands one of those names to Remove.
 */
using System.Collections.Generic;
using System.Linq;

namespace TweakDeck.Services
{
    public static class Debloat
    {
        // Stock bloatware offered for removal. Listing a package that is not
        // on this machine is harmless: FindInstalled simply leaves it out.
        public static readonly (string Package, string Name)[] Known =
        {
            ("Microsoft.BingNews", "News"),
            ("Microsoft.BingWeather", "Weather"),
            ("Microsoft.GetHelp", "Get Help"),
            ("Microsoft.Getstarted", "Tips"),
            ("Microsoft.MicrosoftSolitaireCollection", "Solitaire"),
            ("Microsoft.WindowsFeedbackHub", "Feedback Hub"),
            ("Microsoft.ZuneVideo", "Movies & TV"),
            ("Microsoft.ZuneMusic", "Media Player"),
            ("Microsoft.YourPhone", "Phone Link"),
            ("Microsoft.MicrosoftOfficeHub", "Office promotion app"),
            ("Microsoft.Clipchamp", "Clipchamp"),
            ("Microsoft.People", "People"),
        };

        /// Which of the known packages are installed on this machine.
        public static List<(string Package, string Name)> FindInstalled()
        {
            // Prints one package name per line; with ErrorActionPreference set to Stop, a
            // PowerShell error ends the command instead of being passed over.
            var output = Win.Capture("powershell",
                "-NoProfile -NonInteractive -Command " +
                "\"$ErrorActionPreference = 'Stop'; Get-AppxPackage -AllUsers | ForEach-Object { $_.Name }\"");
            // TrimEntries drops the carriage returns left when CRLF output is split on '\n', and
            // names are compared without regard to case.
            var installed = new HashSet<string>(
                output.Split('\n', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries),
                System.StringComparer.OrdinalIgnoreCase);
            // The result keeps the order of Known, not the order PowerShell printed.
            return Known.Where(k => installed.Contains(k.Package)).ToList();
        }

        public static void Remove(string package)
        {
            // Single quotes in the name are doubled, which is how a literal quote is written
            // inside a PowerShell single-quoted string.
            Win.Capture("powershell",
                "-NoProfile -NonInteractive -Command " +
                "\"$ErrorActionPreference = 'Stop'; " +
                $"Get-AppxPackage -AllUsers -Name '{package?.Replace("'", "''")}' | Remove-AppxPackage -AllUsers\"");
        }
    }
}
