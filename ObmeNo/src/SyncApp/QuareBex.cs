/*
 * Runs the updater executable from its install directory through a hidden cmd.exe on a worker
 * task. It reports success, and logs the current and latest version numbers, only when the
 * command's exit code is zero.
 */
using ObmeNo.Log;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using ObmeNo.AppInfo;
using ObmeNo.Dir;

namespace ObmeNo.SyncApp;

public class QuareBex
{
    public async Task<bool> UpdateApp()
    {
        bool result = false;
        await Task.Run(async () =>
        {
            string toolCmdExe = "cd " + DirectoryManager.Main360Guardx86Updater() + " && TaltedexUpdate.exe";

            ProcessStartInfo updateProcess = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + toolCmdExe
            };
            using Process process = Process.Start(updateProcess);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            Debug.WriteLine(toolOutput);
            toolOutput = await errorOutput;
            process.WaitForExit();
            Debug.WriteLine(toolOutput);
            // cmd /c exits with the code of the last command it ran, so zero means the updater
            // itself exited cleanly. Any other code leaves result false with no log entry.
            if (process.ExitCode == 0)
            {
                HelpReport.LogInfo($"App v{AppVersion.Taltedex360} update to {AppVersion.LatestTaltedex360}");
                result = true;
            }
        });
        return result;
    }
}
