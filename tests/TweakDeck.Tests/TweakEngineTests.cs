using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using TweakDeck.Data;
using TweakDeck.Models;
using TweakDeck.Services;
using Xunit;

namespace TweakDeck.Tests;

public class TweakEngineTests
{
    // BackupStore reads the folder once, so it is pointed at a fresh one before its first use.
    static TweakEngineTests() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("tweakdeck-tests-").FullName);

    /// <summary>A setting held in memory; one whose Set does not take keeps its state.</summary>
    private sealed class Setting
    {
        public bool On;
        public bool Takes = true;
        public int Sets;
        public Func<JsonElement>? Capture;
        /// <summary>
        /// Restore throws by default, so a Setting without one fails when undone.
        /// </summary>
        public Action<JsonElement> Restore = _ => throw new InvalidOperationException("No restore.");

        /// <summary>
        /// With Capture null, the engine backs up the bool state, which is false in these tests.
        /// </summary>
        public TweakItem Item(string name) => new(new TweakDef
        {
            Name = name, Category = "Test", Description = "",
            IsOn = () => On,
            Set = on => { Sets++; if (Takes) On = on; },
            CaptureOriginal = Capture,
            RestoreOriginal = element => Restore(element),
        });
    }

    [Fact]
    public void Apply_ChangesPendingItems_KeepsFirstOriginal_CountsSetThatDidNotTakeAsFailed()
    {
        var changed = new Setting();
        var untouched = new Setting { On = true };
        var stuck = new Setting { Takes = false };
        var (a, b, c) = (changed.Item("apply-changed"), untouched.Item("apply-untouched"), stuck.Item("apply-stuck"));
        // Already on and not selected, so there is nothing to change.
        Assert.False(b.IsPending);
        var raised = new List<string?>();
        a.PropertyChanged += (_, e) => raised.Add(e.PropertyName);
        a.IsSelected = c.IsSelected = true;

        // The result is (changed, failed). The stuck item counts as failed, and the untouched item
        // is never set.
        Assert.Equal((1, 1), TweakEngine.Apply([a, b, c]));
        Assert.True(changed.On);
        Assert.False(a.IsPending);
        Assert.Contains(nameof(TweakItem.IsCurrentOn), raised);
        // Its Set did not take, so it still differs from the wanted state.
        Assert.True(c.IsPending);
        Assert.Equal(0, untouched.Sets);

        // Deselecting turns it off again. The backup keeps the first original, false, not the true
        // from before this apply.
        a.IsSelected = false;
        Assert.Equal((1, 0), TweakEngine.Apply([a]));
        var backup = BackupStore.Load();
        Assert.False(backup["apply-changed"].GetBoolean());
        // A failed set still leaves its backup entry.
        Assert.False(backup["apply-stuck"].GetBoolean());
        // Items never set get no backup entry.
        Assert.False(backup.ContainsKey("apply-untouched"));
    }

    [Fact]
    public void UndoAll_ReplaysBoolThroughSet_CapturedThroughRestore_KeepsEntryWhoseRestoreThrew()
    {
        var plain = new Setting();
        // A captured original goes back through Restore, not Set.
        var captured = new Setting { Capture = () => JsonSerializer.SerializeToElement(7) };
        JsonElement? restored = null;
        captured.Restore = element => { restored = element; captured.On = false; };
        var broken = new Setting { Capture = () => JsonSerializer.SerializeToElement(3) };
        var (x, y, z) = (plain.Item("undo-plain"), captured.Item("undo-captured"), broken.Item("undo-broken"));
        x.IsSelected = y.IsSelected = z.IsSelected = true;
        Assert.Equal((3, 0), TweakEngine.Apply([x, y, z]));

        // broken keeps the throwing default Restore, so it counts as failed and its entry stays.
        Assert.Equal((2, 1), TweakEngine.UndoAll([x, y, z]));
        Assert.False(plain.On);
        // Plain undo replays the bool through Set and clears the selection.
        Assert.False(x.IsSelected || x.IsPending);
        Assert.Equal(7, restored?.GetInt32());
        Assert.False(y.IsPending);
        var backup = BackupStore.Load();
        Assert.Equal(3, backup["undo-broken"].GetInt32());
        // Entries are removed only for undos that succeeded.
        Assert.False(backup.ContainsKey("undo-plain") || backup.ContainsKey("undo-captured"));
    }
}
