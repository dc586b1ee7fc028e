using System;
using System.Text.Json;

namespace TweakDeck.Data;

/// <summary>
/// One Windows setting. Name is also the key of its backup entry, so it must be unique. Without
/// CaptureOriginal the backup stores the current on/off state and Undo replays it through Set.
/// </summary>
public sealed class TweakDef
{
    public required string Name { get; init; }
    public required string Category { get; init; }
    public required string Description { get; init; }
    /// <summary>The lowest Windows build the tweak works on; 0 for any build.</summary>
    public int MinimumWindowsBuild { get; init; }
    public required Func<bool> IsOn { get; init; }
    public required Action<bool> Set { get; init; }
    public Func<JsonElement>? CaptureOriginal { get; init; }
    public required Action<JsonElement> RestoreOriginal { get; init; }
}
