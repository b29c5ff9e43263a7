/*
 * Owns one lazily created FileWatcher whose event is subscribed once. Later Apply calls only swap
 * the callback and switch watching on or off.
 */
namespace ObviZo.Core;

/// <summary>「我更新了文件」一条监听，只开关不重建。</summary>
public sealed class FileListenBinding : IDisposable
{
    private FileWatcher? _watcher;
    private Action? _onFile;

    public int Subscriptions { get; private set; }

    public bool HasWatcher => _watcher != null;

    /// <summary>
    /// Throws until Apply has run once.
    /// </summary>
    public FileWatcher Watcher => _watcher ?? throw new InvalidOperationException("listen not applied");

    /// <summary>
    /// paths take effect only when no directory watchers exist, as ApplyEnabled decides.
    /// </summary>
    public void Apply(bool enabled, Action onFile, IEnumerable<string>? paths = null)
    {
        if (_watcher == null)
        {
            _watcher = new FileWatcher();
            _watcher.FileOperation += OnFile;
            Subscriptions = 1;
        }

        _onFile = onFile;
        _watcher.ApplyEnabled(enabled, paths);
    }

    private void OnFile()
    {
        _onFile?.Invoke();
    }

    public void Dispose()
    {
        _watcher?.Dispose();
    }
}
