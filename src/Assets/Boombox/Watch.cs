using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Boombox;

// Watches folders and their subfolders. The paths created, changed, deleted or renamed go to the
// callback together on the game's thread, once nothing has changed for a moment
internal sealed class Watch : MonoBehaviour
{
    // How long the folders must be still before the changes go, in seconds
    private const float Settle = 1f;

    private readonly HashSet<string> changed = new();
    private readonly List<FileSystemWatcher> watchers = new();
    private Action<IReadOnlyCollection<string>> callback = null!;
    private float still;

    public static Watch Start(GameObject gameObject, Action<IReadOnlyCollection<string>> callback, params string[] folders)
    {
        var watch = gameObject.AddComponent<Watch>();
        watch.callback = callback;
        foreach (var folder in folders.Where(Directory.Exists))
        {
            var watcher = new FileSystemWatcher(folder) { IncludeSubdirectories = true };
            watcher.Created += watch.Changed;
            watcher.Changed += watch.Changed;
            watcher.Deleted += watch.Changed;
            watcher.Renamed += watch.Changed;
            watcher.EnableRaisingEvents = true;
            watch.watchers.Add(watcher);
        }
        return watch;
    }

    // On the watcher's thread. A rename changes the old path and the new
    private void Changed(object sender, FileSystemEventArgs e)
    {
        lock (changed)
        {
            changed.Add(e.FullPath);
            if (e is RenamedEventArgs renamed) changed.Add(renamed.OldFullPath);
            still = 0;
        }
    }

    private void Update()
    {
        string[] batch;
        lock (changed)
        {
            still += Time.unscaledDeltaTime;
            if (changed.Count == 0 || still < Settle) return;
            batch = changed.ToArray();
            changed.Clear();
        }
        callback(batch);
    }
}
