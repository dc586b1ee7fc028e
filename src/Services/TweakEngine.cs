/*
 * Applies and reverts tweaks, recording each tweak's first original value in BackupStore and
 * holding its lock for the whole pass so two passes cannot interleave.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using TweakDeck.Models;
namespace TweakDeck.Services;
public static class TweakEngine {
    /// <summary>
    /// Items already in the wanted state are only refreshed. An original is saved before the first
    /// change only, so repeated applies keep the earliest value; if that save fails the entry is
    /// dropped and the item counts as failed, as does one still pending after Set.
    /// </summary>
    public static (int Applied, int Failed) Apply(IEnumerable<TweakItem> items) { using var _ = BackupStore.OpenLock(); var backup = BackupStore.Load(); int applied = 0, failed = 0; foreach (TweakItem item in items) { try { bool current = item.Def.IsOn(); if (item.IsSelected == current) { item.RefreshState(false); continue; } if (!backup.ContainsKey(item.Def.Name)) { backup[item.Def.Name] = item.Def.CaptureOriginal?.Invoke() ?? JsonSerializer.SerializeToElement(current); try { BackupStore.Save(backup); } catch { backup.Remove(item.Def.Name); throw; } } item.Def.Set(item.IsSelected); item.RefreshState(false); if (item.IsPending) failed++; else applied++; } catch (Exception) { failed++; } } return (applied, failed); }
    /// <summary>
    /// Each success removes its entry and saves immediately; failed items keep their backup for a
    /// later try, and items with no backup are not counted.
    /// </summary>
    public static (int Restored, int Failed) UndoAll(IEnumerable<TweakItem> items) { using var _ = BackupStore.OpenLock(); var backup = BackupStore.Load(); int restored = 0, failed = 0; foreach (TweakItem item in items) { if (!backup.TryGetValue(item.Def.Name, out var original)) continue; try { if (original.ValueKind is JsonValueKind.True or JsonValueKind.False) item.Def.Set(original.GetBoolean()); else item.Def.RestoreOriginal(original); item.RefreshState(true); } catch (Exception) { failed++; continue; } backup.Remove(item.Def.Name); BackupStore.Save(backup); restored++; } return (restored, failed); }
}
