/*
 * Stops and removes agent components. Each method runs one command line through a hidden cmd.exe
 * on a worker task and turns a zero exit code into true. Each returns only after a fixed delay, so
 * a call always lasts at least three seconds. A null directory from DirectoryManager becomes an
 * empty string. Then "cd " has no argument, and cmd just prints its current directory and runs the
 * executable from there.
 */
using System.Diagnostics;
using ObmeNo.AppInfo;
using ObmeNo.Dir;
using ObmeNo.Log;

namespace ObmeNo.SyncApp;

public class UninstallApp
{
    public async Task<bool> MeshAgentSTOP()
    {
        // This log line is written before the command runs, so it appears even when the stop
        // fails.
        HelpReport.LogInfo($"[Update v{AppVersion.Taltedex360}] Meshagent stopped");
        bool resultMeshAgent_STOP = false;
        // Two seconds before the command and three after, so this call takes at least five seconds
        // plus the command's own run time.
        await Task.Delay(2000);
        await Task.Run(() =>
        {
            string pathExePath = DirectoryManager.Local86MeshAgent() ?? "";
            string toolCmdExe = "cd " + pathExePath + " && meshagent.exe -stop";
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + toolCmdExe,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(startInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            toolOutput = errorOutput.Result;
            process.WaitForExit();
            // True only when cmd's exit code is zero. That is the code of the last command run, so
            // a failed cd also gives false.
            resultMeshAgent_STOP = process.ExitCode == 0;
        });
        await Task.Delay(3000);
        return resultMeshAgent_STOP;
    }

    public async Task<bool> UninstallMeshAgent()
    {
        // Unlike the stop step, there is no delay before the command, only the three seconds after
        // it.
        HelpReport.LogInfo($"[Update v{AppVersion.Taltedex360}] Uninstalling meshagent");
        bool resultMeshAgent_Uninstall = false;
        await Task.Run(() =>
        {
            string pathExePath = DirectoryManager.Local86MeshAgent() ?? "";
            string toolCmdExe = "cd " + pathExePath + " && meshagent.exe -fulluninstall";
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + toolCmdExe,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(startInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            toolOutput = errorOutput.Result;
            process.WaitForExit();
            resultMeshAgent_Uninstall = process.ExitCode == 0;
        });
        await Task.Delay(3000);
        return resultMeshAgent_Uninstall;
    }

    public async Task<bool> UninstallRMM()
    {
        HelpReport.LogInfo($"[Update v{AppVersion.Taltedex360}] Uninstalling RMM service");
        bool resultRMM_Uninstall = false;
        await Task.Run(() =>
        {
            string pathExePath = DirectoryManager.Local86AppPath() ?? "";
            // The RMM folder is under the app path. The uninstaller runs with /VERYSILENT, then
            // ping with -n 2 waits about one second in the same cmd call. If the uninstaller
            // succeeds, the exit code checked below is ping's. If it fails, the && chain stops
            // there and its own code is returned.
            string toolCmdExe = "cd " + pathExePath + "\\RMM && unins000.exe /VERYSILENT && ping 127.0.0.1 -n 2";

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + toolCmdExe,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(startInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            toolOutput = errorOutput.Result;
            process.WaitForExit();
            // Zero here is normally ping's success code, since ping only runs after the
            // uninstaller returned zero.
            resultRMM_Uninstall = process.ExitCode == 0;
        });
        await Task.Delay(3000);
        return resultRMM_Uninstall;
    }

    public async Task<bool> UninstallSASE()
    {
        // This step writes no log line, unlike the other three.
        bool resultSASE_Uninstall = false;
        await Task.Run(() =>
        {
            string pathExePath = DirectoryManager.Local86AppPath() ?? "";
            // No ping follows here, so the exit code is the uninstaller's own, or cd's if the
            // folder cannot be entered.
            string toolCmdExe = "cd " + pathExePath + "SASE && unins000.exe /VERYSILENT";

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                Arguments = "/c " + toolCmdExe,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(startInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            toolOutput = errorOutput.Result;
            process.WaitForExit();
            resultSASE_Uninstall = process.ExitCode == 0;
        });
        await Task.Delay(3000);
        return resultSASE_Uninstall;
    }
}
