namespace TweakDeck.Data;

/// <summary>An app the Install apps page offers. Choco is null when Chocolatey lists no package.</summary>
public sealed record AppDef(string Name, string Category, string Description, string Winget, string? Choco);
