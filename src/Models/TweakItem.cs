using TweakDeck.Data;

namespace TweakDeck.Models;

/// <summary>
/// A tweak is pending while its tick differs from its state in Windows. A new item reads that
/// state and starts ticked to match, so nothing is pending.
/// </summary>
public sealed class TweakItem : SelectableItem
{
    private bool _isCurrentOn;

    public TweakItem(TweakDef def) : base(def.Name, def.Description, def.Category)
    {
        Def = def;
        RefreshState(true);
    }

    public TweakDef Def { get; }

    public bool IsCurrentOn
    {
        get => _isCurrentOn;
        private set { if (_isCurrentOn == value) return; _isCurrentOn = value; OnPropertyChanged(); }
    }

    public override bool IsPending => IsSelected != IsCurrentOn;

    /// <summary>
    /// Re-reads the state from Windows; with matchSelection the tick follows it too, so the item
    /// is no longer pending.
    /// </summary>
    public void RefreshState(bool matchSelection)
    {
        IsCurrentOn = Def.IsOn();
        if (matchSelection) IsSelected = IsCurrentOn;
    }
}
