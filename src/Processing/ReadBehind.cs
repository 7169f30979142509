using Serilog;
namespace DiskScan.Processing;

/// <summary>The pictures queued to be read behind the one on screen, read one at a time in the order they were added, each queued no more than once while it waits.</summary>
public sealed class ReadBehind
{
    readonly Func<string, string, Task> _read;
    readonly Func<string?> _root;
    readonly Queue<(string Root, string Name)> _waiting = new();
    /// <summary>
    /// Set while one loop is reading, so a later Add only queues and leaves the taking to that
    /// loop.
    /// </summary>
    bool _reading;

    public ReadBehind(Func<string, string, Task> read, Func<string?> root) { _read = read; _root = root; }

    /// <summary>How many pictures are waiting, which each one taken to be read makes fewer.</summary>
    public int Waiting => _waiting.Count;

    /// <summary>Whether a picture in the open project is waiting.</summary>
    public bool IsWaiting(string name) => _root() is { } open && _waiting.Any(w => Same(w.Root, open) && Same(w.Name, name));

    /// <summary>What is waiting changed, so the form can show it.</summary>
    public event Action? Changed;

    /// <summary>Queue a picture to be read, and start the reading where that is not already going on, one picture read and the next one taken until there is nothing more.</summary>
    public async Task Add(string name)
    {
        // A picture is only read where a project is open, and is queued once, with the root that was open when it was added.
        if (_root() is not { } open || _waiting.Any(w => Same(w.Root, open) && Same(w.Name, name))) return;
        _waiting.Enqueue((open, name));
        Changed?.Invoke();
        if (_reading) return;
        _reading = true;
        try
        {
            while (_waiting.TryDequeue(out var next))
            {
                // Raised after each one taken off, so Waiting is already one fewer when the form
                // looks.
                Changed?.Invoke();
                // A project opened or closed while it waited no longer wants it.
                if (Same(next.Root, _root()!))
                    try { await _read(next.Root, next.Name); }
                    catch (Exception e) { Log.Warning(e, "{Name}, left before it was read, could not be read", next.Name); }
            }
        }
        finally { _reading = false; }
    }

    static bool Same(string a, string b) => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
