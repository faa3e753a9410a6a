/*
 * Appends timestamped debug lines to one text file under App_Data, deletes that file, or returns
 * its bytes. Appending and clearing share a static semaphore, so across all instances only one of
 * them touches the file at a time. The directory is created on each append, so a cleared or
 * missing folder does not break later writes.
 */
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.QuickBooksOnline.Logger;

/// <summary>
/// Debug text file log under App_Data.
/// </summary>
public class ZENDATRALogger
{
    #region Fields

    /// <summary>
    /// Static, so the lock spans every instance and not just one logger.
    /// </summary>
    private static readonly SemaphoreSlim _fileLock = new(1, 1);
    private readonly INopFileProvider _fileProvider;

    #endregion

    #region Ctor

    public ZENDATRALogger(INopFileProvider fileProvider)
    {
        _fileProvider = fileProvider;
    }

    #endregion

    #region Methods

    public string GetLogFilePath()
    {
        return _fileProvider.MapPath("~/App_Data/QuickBooksOnlineDebug.log");
    }

    public async Task LogMessageAsync(string message)
    {
        var path = GetLogFilePath();
        await _fileLock.WaitAsync();
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Each entry starts with the UTC time in a fixed 24-hour format, followed by the
            // message and a newline.
            await File.AppendAllTextAsync(path, $"{DateTime.UtcNow:yyyy-MM-dd HH:mm:ss} {message}{Environment.NewLine}");
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public void ClearLogFile()
    {
        var path = GetLogFilePath();
        _fileLock.Wait();
        try
        {
            if (_fileProvider.FileExists(path))
                _fileProvider.DeleteFile(path);
        }
        finally
        {
            _fileLock.Release();
        }
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        var path = GetLogFilePath();
        // Returns null when no file exists yet, for example right after ClearLogFile.
        return _fileProvider.FileExists(path) ? await _fileProvider.ReadAllBytesAsync(path) : null;
    }

    #endregion
}
