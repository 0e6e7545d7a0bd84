/*
 * Watches one file path and raises Changed when that file is created, changed, deleted or renamed
 * away, or when its directory is renamed while holding the file. Both watchers sit on the
 * directory above the file's directory, with subdirectories included, so renames of the file's
 * directory are seen too. Start replaces any running watchers through Stop, and a shared lock
 * covers the watcher fields.
 */
using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle;

public class CustomTitleFileWatcher
{
    private readonly object syncRoot = new();

    private FileSystemWatcher? fileWatcher;

    private FileSystemWatcher? directoryWatcher;

    private readonly string filePath;

    private readonly string fileName;

    private readonly string directoryPath;

    private readonly string parentDirectoryPath;

    /// <summary>
    /// Starts with an empty handler so RaiseChanged can invoke it without a null check.
    /// </summary>
    public event EventHandler Changed = delegate
    {
    };

    public CustomTitleFileWatcher(string path)
    {
        filePath = path;
        fileName = Path.GetFileName(path);
        directoryPath = Path.GetDirectoryName(path)!;
        // For C:\a\b\t.txt this gives fileName t.txt, directoryPath C:\a\b and parentDirectoryPath
        // C:\a.
        parentDirectoryPath = Path.GetDirectoryName(directoryPath)!;
    }

    public void Start()
    {
        lock (syncRoot)
        {
            // Disposes any previous watchers first, so calling Start twice leaves one pair
            // running.
            Stop();
            try
            {
                // The name filter with recursion also reports same-named files in other
                // subfolders; OnFileChanged drops those by comparing the full path.
                fileWatcher = new FileSystemWatcher(parentDirectoryPath, fileName);
                directoryWatcher = new FileSystemWatcher(parentDirectoryPath);
                fileWatcher.Changed += OnFileChanged;
                fileWatcher.Created += OnFileChanged;
                fileWatcher.IncludeSubdirectories = true;
                directoryWatcher.Renamed += OnRenamed;
                fileWatcher.Renamed += OnRenamed;
                fileWatcher.Deleted += OnFileChanged;
                directoryWatcher.IncludeSubdirectories = true;
                fileWatcher.EnableRaisingEvents = true;
                directoryWatcher.EnableRaisingEvents = true;
            }
            catch (Exception exception)
            {
                // Failures, such as a missing parent directory, are logged rather than thrown.
                ApplicationLog.WriteError(exception);
            }
        }
    }

    public void Stop()
    {
        lock (syncRoot)
        {
            if (fileWatcher != null)
            {
                fileWatcher.EnableRaisingEvents = false;
                fileWatcher.Changed -= OnFileChanged;
                fileWatcher.Deleted -= OnFileChanged;
                fileWatcher.Created -= OnFileChanged;
                fileWatcher.Renamed -= OnRenamed;
                fileWatcher.Dispose();
                fileWatcher = null;
            }
            if (directoryWatcher != null)
            {
                directoryWatcher.EnableRaisingEvents = false;
                directoryWatcher.Renamed -= OnRenamed;
                directoryWatcher.Dispose();
                directoryWatcher = null;
            }
        }
    }

    private void OnFileChanged(object sender, FileSystemEventArgs e)
    {
        bool changed;
        lock (syncRoot)
        {
            // A null fileWatcher means Stop has run, so late events are ignored; paths compare
            // case-insensitively.
            changed = fileWatcher != null && string.Compare(e.FullPath, filePath, StringComparison.OrdinalIgnoreCase) == 0;
        }
        // Raised outside the lock: a handler that waits for a lock its owner holds while calling
        // Stop would otherwise never let Stop in.
        if (changed)
        {
            RaiseChanged();
        }
    }

    private void OnRenamed(object sender, RenamedEventArgs e)
    {
        // Fires in three cases: the directory is renamed away and the file sits at its new
        // location, something is renamed to the directory's path and the file is there, or the
        // file itself is renamed away.
        if (string.Compare(e.OldFullPath, directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)) || (string.Compare(e.FullPath, directoryPath, StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName))) || string.Compare(e.OldFullPath, filePath, StringComparison.OrdinalIgnoreCase) == 0)
        {
            RaiseChanged();
        }
    }

    private void RaiseChanged()
    {
        Changed(this, EventArgs.Empty);
    }
}
