namespace Confio.Internal;

/// <summary>An exclusive lock on one file, held by other processes in turn.</summary>
internal static class FileStore
{
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(50);

    /// <summary>Opens the file, creating it and its folder, for this process alone; disposing the stream releases the lock.</summary>
    internal static FileStream Acquire(string path)
    {
        while (true)
        {
            if (TryOpen(path) is { } stream) return stream;
            Thread.Sleep(RetryDelay);
        }
    }

    internal static async Task<FileStream> AcquireAsync(string path, CancellationToken cancellationToken)
    {
        while (true)
        {
            if (TryOpen(path) is { } stream) return stream;
            await Task.Delay(RetryDelay, cancellationToken).ConfigureAwait(false);
        }
    }

    private static FileStream? TryOpen(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        try { return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        // Another process holding the file is reported as a plain IOException, while a path that
        // cannot be opened at all raises one of its subclasses or UnauthorizedAccessException.
        catch (IOException exception) when (exception.GetType() == typeof(IOException)) { return null; }
    }
}
