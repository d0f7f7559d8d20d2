/*
 * Writes timestamped debug messages to one log file per plugin under ~/PluginLogs, and lets
 * callers clear, locate or read that file. The constructor resolves the file provider and fixes
 * the path once, and every method then uses that path. Logging does nothing unless the constructor
 * flag is true, and file errors are swallowed rather than thrown.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.CDNConnector.Logger;

public class DebugLogger
{
    private readonly INopFileProvider _fileProvider;
    private readonly bool _showDebugInfo;
    private string _systemName;
    private string _logFilePath;

    public DebugLogger(bool showDebugInfo = false)
    {
        _showDebugInfo = showDebugInfo;
        // Spaces become underscores so the name makes a single file name, and an empty result
        // falls back to a default name.
        _systemName = PluginLog.SystemName.Replace(" ", "_");
        if (_systemName.Length == 0)
        {
            _systemName = "MelveVo";
        }
        _fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
        _logFilePath = _fileProvider.MapPath("~/PluginLogs/" + _systemName + ".log");
    }

    public async Task LogMessageAsync(string message)
    {
        try
        {
            if (!_showDebugInfo) return;
            Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath));
            // The hh format is a 12-hour clock with no AM/PM marker, and the message text starts
            // on the line after the timestamp.
            message = string.Format("{0} | {1} | {2}", DateTime.Now.ToString("dd-MM-yyyy hh:mm:ss.fff"), Environment.NewLine, message);
            try
            {
                // Past 10 MB (10 * 1024 * 1024 = 10,485,760 bytes) the file is deleted so the
                // append below starts a new file; errors here are ignored so the write still goes
                // ahead.
                if (_fileProvider.FileExists(_logFilePath) && _fileProvider.FileLength(_logFilePath) > 10 * 1024 * 1024)
                {
                    _fileProvider.DeleteFile(_logFilePath);
                }
            }
            catch { }
            using var fileStream = new FileStream(_logFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
            using var writer = new StreamWriter(fileStream);
            await writer.WriteLineAsync(message);
        }
        catch { }
    }

    public void ClearLogFile()
    {
        try
        {
            if (_fileProvider.FileExists(_logFilePath))
            {
                _fileProvider.DeleteFile(_logFilePath);
            }
        }
        catch { }
    }

    public string GetLogFilePath()
    {
        return _logFilePath;
    }

    public async Task<byte[]> ReadAllBytesAsync()
    {
        // Null is returned both when the file is missing and when reading it fails.
        if (!_fileProvider.FileExists(_logFilePath)) return null;

        try 
        {
            return await _fileProvider.ReadAllBytesAsync(_logFilePath);
        }
        catch 
        {
            return null;
        }
    }
}
