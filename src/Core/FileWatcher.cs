/*
 * Watches a few directories, without subdirectories, for file creation and writes, and raises at
 * most one FileOperation per 500 ms. Start replaces any existing watchers with new ones for the
 * given or default paths, and ApplyEnabled switches between that and Stop. OnFileEvent filters by
 * Enabled, IgnorePath and the throttle before firing.
 */
using System.IO;

namespace ObviZo.Core;

public class FileWatcher : IDisposable
{
    private readonly List<FileSystemWatcher> _watchers = [];
    private DateTime _lastEvent = DateTime.MinValue;
    private readonly TimeSpan _throttle = TimeSpan.FromMilliseconds(500);

    public bool Enabled { get; set; } = true;
    /// <summary>返回 true 则忽略该路径。</summary>
    public Func<string, bool>? IgnorePath { get; set; }

    public event Action? FileOperation;

    public int WatcherCount => _watchers.Count;

    public void Start()
    {
        Start(DefaultPaths());
    }

    public void Start(IEnumerable<string> paths)
    {
        // Clearing first makes repeated Start calls replace the watcher set instead of adding
        // duplicates.
        Stop();
        foreach (var path in paths)
        {
            // Missing directories are skipped silently, so WatcherCount can be lower than the
            // number of paths.
            if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
                continue;
            try
            {
                var w = new FileSystemWatcher(path)
                {
                    IncludeSubdirectories = false,
                    NotifyFilter = NotifyFilters.FileName
                        | NotifyFilters.LastWrite
                        | NotifyFilters.CreationTime,
                    EnableRaisingEvents = true,
                };
                w.Created += OnFileEvent;
                w.Changed += OnFileEvent;
                _watchers.Add(w);
            }
            catch
            {
                // 无权限或路径异常，跳过
            }
        }
    }

    /// <summary>关时停掉全部 watcher；开时没有 watcher 才 Start。</summary>
    public void ApplyEnabled(bool on, IEnumerable<string>? paths = null)
    {
        if (!on)
        {
            Enabled = false;
            Stop();
            return;
        }

        Enabled = true;
        // Enabling while watchers already exist keeps them, so new paths are ignored until Stop
        // has run.
        if (_watchers.Count == 0)
            Start(paths ?? DefaultPaths());
    }

    private static string[] DefaultPaths() =>
    [
        Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
    ];

    private void OnFileEvent(object sender, FileSystemEventArgs e)
    {
        if (!Enabled)
            return;
        if (IgnorePath?.Invoke(e.FullPath) == true)
            return;
        // Events within 500 ms of the last forwarded one are dropped, not delayed. The throttle is
        // shared by all watched folders, and filtered events don't reset it.
        var now = DateTime.Now;
        if (now - _lastEvent < _throttle)
            return;
        _lastEvent = now;
        try { FileOperation?.Invoke(); } catch { } // 事件只是触发源，回调异常绝不能冒出去把 watcher 扒掉
    }

    public void Stop()
    {
        foreach (var w in _watchers)
        {
            try { w.EnableRaisingEvents = false; w.Dispose(); } catch { }
        }

        _watchers.Clear();
    }

    public void Dispose() { Stop(); }
}
