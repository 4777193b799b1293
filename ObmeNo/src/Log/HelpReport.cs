using System;
using System.Diagnostics;
using System.IO;
using ObmeNo.Dir;

namespace ObmeNo.Log;

public static class HelpReport
{
    private static readonly object _lock = new();

    public static void LogInfo(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
        Trace.WriteLine(line);

        try
        {
            lock (_lock)
            {
                File.AppendAllText(DirectoryManager.LocalAppData() + "ObmeNo360Guard.log", line + Environment.NewLine);
            }
        }
        catch (Exception ex)
        {
            // the local data folder may not exist yet
            Trace.WriteLine("Log file not written: " + ex.Message);
        }
    }
}
