using TweakDeck.Data;

namespace TweakDeck.Models;

/// <summary>
/// The category fills the third SelectableItem slot, after name and description.
/// </summary>
public sealed class AppItem(AppDef def) : SelectableItem(def.Name, def.Description, def.Category)
{
    public AppDef Def { get; } = def;
}
