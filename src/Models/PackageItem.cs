namespace TweakDeck.Models;

/// <summary>A built-in Windows app; Package is the Appx name that Debloat.Remove takes.</summary>
public sealed class PackageItem(string package, string display) : SelectableItem(display, package, "")
{
    public string Package { get; } = package;
}
