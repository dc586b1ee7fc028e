using System;
using System.IO;
using System.Linq;
using TweakDeck.Data;
using TweakDeck.Services;
using Xunit;

namespace TweakDeck.Tests;

public class InstallerTests
{
    /// <summary>
    /// The script file is deleted even when reading it throws.
    /// </summary>
    private static string[] Script(AppDef[] apps, bool useChocolatey)
    {
        var path = Installer.WriteScript(apps, useChocolatey);
        try { return File.ReadAllLines(path); }
        finally { File.Delete(path); }
    }

    [Fact]
    public void WriteScript_InstallsEachAppWithTheChosenSource_SkipsAppsChocolateyLacks()
    {
        // A null Chocolatey package exercises the skip path.
        var noChoco = new AppDef("Only on winget", "Utilities", "", "Example.OnlyWinget", null);
        var apps = AppCatalog.All.Take(3).Append(noChoco).ToArray();

        var winget = Script(apps, useChocolatey: false);
        foreach (var app in apps)
            Assert.Single(winget, line => line.StartsWith($"winget install --id {app.Winget} -e "));
        Assert.DoesNotContain(winget, line => line.StartsWith("choco"));

        var choco = Script(apps, useChocolatey: true);
        foreach (var app in apps.Where(a => a.Choco != null))
            Assert.Single(choco, line => line == $"choco install {app.Choco} -y");
        var skip = Array.IndexOf(choco, "echo Skipped Only on winget: no Chocolatey package listed");
        // The skip counter follows its echo directly. Only one app lacks a package, so there is
        // exactly one increment.
        Assert.Equal("set /a skipped+=1", choco[skip + 1]);
        Assert.Single(choco, line => line == "set /a skipped+=1");
        Assert.DoesNotContain(choco, line => line.StartsWith("winget install"));
    }
}
