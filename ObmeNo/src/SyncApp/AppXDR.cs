/*
 * Drives a Windows agent and its service from .NET. It checks for the agent's files by listing the
 * agent directory through cmd.exe, and installs the service by running the agent's own
 * install-service command in that directory. It starts, stops or restarts the service through
 * ServiceController under the name XDRSvc. Each shell call runs on a thread-pool task, drains
 * standard error in the background while reading standard output to the end, then waits for the
 * process to exit.
 */
using System.Diagnostics;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using ObmeNo.Dir;
using ObmeNo.Log;

namespace ObmeNo.SyncApp;

public class AppXDR
{
    /// <summary>
    /// Returns true only when the listing holds both agent-auth.exe and manage_agents.exe. If cd
    /// fails, the &amp;&amp; keeps dir from running, the output has neither name, and the result
    /// stays false.
    /// </summary>
    public async Task<bool> IsXDRinstall()
    {
        bool isInstall = false;
        await Task.Run(() =>
        {
            string toolCmdExe = "cd " + DirectoryManager.Local86XDRAgent() + " && dir";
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
            // Reading standard error asynchronously while standard output is read synchronously
            // keeps either pipe from filling up and stalling the child process.
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            // An unsuccessful Regex.Match converts to an empty string, so an empty value here
            // means that file name was not in the listing.
            string isContainAgentAuth = Convert.ToString(Regex.Match(toolOutput, "agent-auth\\.exe"));
            string isContainManageAgents = Convert.ToString(Regex.Match(toolOutput, "manage_agents\\.exe"));
            if (isContainAgentAuth != string.Empty && isContainManageAgents != string.Empty)
            {
                isInstall = true;
            }
            toolOutput = errorOutput.Result;
            process.WaitForExit();
        });
        return isInstall;
    }

    public async Task CreateAgentWazuhService()
    {
        await Task.Run(() =>
        {
            string toolCmdExe = "cd " + DirectoryManager.Local86XDRAgent() + " && xdr-agent install-service";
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
        });
    }

    public async Task StartAgentWazuhService()
    {
        // Start only sends the request and returns without waiting for the Running state; nothing
        // is awaited, so this method completes synchronously.
        ServiceController serviceStart = new ServiceController("XDRSvc");
        serviceStart.Start();
    }

    public async Task StopAgentWazuhService()
    {
        ServiceController serviceStop = new ServiceController("XDRSvc");
        serviceStop.Stop();
    }

    public void RestartNetService()
    {
        // In the end-to-end debug mode the service is left untouched.
        if (AppTest.E2ETest.DebugTest)
            return;
        try
        {
            ServiceController restartSvc1 = new ServiceController("XDRSvc");
            // Waits up to 30 seconds for Running, then 3 more seconds, before stopping. A timeout
            // throws into the catch, so the stop is skipped.
            restartSvc1.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
            Thread.Sleep(3000);
            restartSvc1.Stop();
            restartSvc1.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
        }
        catch (Exception ex)
        {
            // Only the message is logged and nothing is rethrown, so the caller cannot tell that
            // the restart failed.
            HelpReport.LogInfo(ex.Message);
        }
    }

    /// <summary>
    /// Runs bash with the Desktop cd command and returns true once the process exits; its output
    /// and exit code are not checked.
    /// </summary>
    public async Task<bool> OSX()
    {
        await Task.Run(() =>
        {
            string toolCmdExe = "cd ~/Desktop";
            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = "/bin/bash",
                CreateNoWindow = false,
                Arguments = "-c \"" + toolCmdExe,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using Process process = Process.Start(startInfo);
            var errorOutput = process.StandardError.ReadToEndAsync();
            string toolOutput = process.StandardOutput.ReadToEnd();
            toolOutput = errorOutput.Result;
            process.WaitForExit();
        });
        return true;
    }
}
