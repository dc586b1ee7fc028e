/*
 * Keeps original tweak values in one JSON file under roaming application data, guarded by an
 * exclusive lock file; callers hold OpenLock, which also creates the folder Save writes into,
 * around each Load and Save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
namespace TweakDeck.Services;
public static class BackupStore {
    private static readonly string Folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TweakDeck");
    private static readonly string FilePath = Path.Combine(Folder, "tweak-backup.json");
    public static FileStream OpenLock() { Directory.CreateDirectory(Folder); return File.Open(Path.Combine(Folder, "tweak-backup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
    public static Dictionary<string, JsonElement> Load() => File.Exists(FilePath) ? JsonSerializer.Deserialize<Dictionary<string, JsonElement>>(File.ReadAllText(FilePath)) ?? throw new InvalidDataException("The tweak backup is empty.") : [];
    /// <summary>
    /// An empty dictionary deletes the file; otherwise the JSON is flushed to disk in a temporary
    /// file and then moved over the old one, so a crash never leaves a half-written backup.
    /// </summary>
    public static void Save(Dictionary<string, JsonElement> data) { if (data.Count == 0) { File.Delete(FilePath); return; } string path = FilePath + ".tmp"; using (FileStream stream = File.Create(path)) { JsonSerializer.Serialize(stream, data); stream.Flush(true); } File.Move(path, FilePath, true); }
}
