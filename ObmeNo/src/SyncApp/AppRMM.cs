using ObmeNo.Dir;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System;
using System.IO;
using System.ServiceProcess;
using ObmeNo.Conn;


namespace ObmeNo.SyncApp
{
    public class AppRMM
    {
        static string authToken;
        public async Task<bool> Win_x86_RMMinstalling()
        {
            bool installed = false;

            await Task.Run(async () =>
            {
                string mainDir = DirectoryManager.Local86AppPath() ?? "";
                string GuardDir = DirectoryManager.Main360Guardx86() ?? "";
                string InstallerRMMexe = "obmeno-rmm-agent-v2.6.2-windows-amd64.exe";
                string command = $"cd {GuardDir} && {InstallerRMMexe} /VERYSILENT /SUPPRESSMSGBOXES /DIR=\"{mainDir}RMM\\\" && ping 127.0.0.1 -n 5 ";
                ProcessStartInfo pStartInfo = new ProcessStartInfo();
                pStartInfo.FileName = "cmd.exe";
                pStartInfo.CreateNoWindow = true;
                pStartInfo.UseShellExecute = false;
                pStartInfo.RedirectStandardOutput = true;
                pStartInfo.RedirectStandardError = true;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pStartInfo.Arguments = "/c " + command;
                using var p = Process.Start(pStartInfo);
                var errorOutput = p.StandardError.ReadToEndAsync();
                var s = p.StandardOutput.ReadToEnd();
                Debug.WriteLine(s);
                s = await errorOutput;
                Debug.WriteLine(s);
                p.WaitForExit();
                installed = p.ExitCode == 0;
            });
            return installed;
        }

        public async Task<string> Win_x86_RMMinstalling_activation(string token)
        {
            string status = string.Empty;
            GetRMM.Token = token;
            string mainDir = DirectoryManager.Local86AppPath() ?? "";
            string baseURL = "https://api.rmm-server.example";
            string buildIn = $"{mainDir}RMM\\";
            string agentExe = $"{buildIn}obmenormmagent.exe";

            string command =
            $"\"{agentExe}\" -m install --api {baseURL} --client-id {GetRMM.clientID} --site-id {GetRMM.siteID} --agent-type {GetRMM.agentType} --auth *** --rdp {GetRMM.rdp}";

            Trace.WriteLine(command ?? "");

            ProcessStartInfo pStartInfo = new ProcessStartInfo();
            pStartInfo.FileName = agentExe;
            pStartInfo.CreateNoWindow = true;
            pStartInfo.UseShellExecute = false;
            pStartInfo.RedirectStandardOutput = true;
            pStartInfo.RedirectStandardError = true;
            pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            pStartInfo.ArgumentList.Add("-m");
            pStartInfo.ArgumentList.Add("install");
            pStartInfo.ArgumentList.Add("--api");
            pStartInfo.ArgumentList.Add(baseURL);
            pStartInfo.ArgumentList.Add("--client-id");
            pStartInfo.ArgumentList.Add(GetRMM.clientID ?? string.Empty);
            pStartInfo.ArgumentList.Add("--site-id");
            pStartInfo.ArgumentList.Add(GetRMM.siteID ?? string.Empty);
            pStartInfo.ArgumentList.Add("--agent-type");
            pStartInfo.ArgumentList.Add(GetRMM.agentType ?? string.Empty);
            pStartInfo.ArgumentList.Add("--auth");
            pStartInfo.ArgumentList.Add(GetRMM.Token ?? string.Empty);
            pStartInfo.ArgumentList.Add("--rdp");
            pStartInfo.ArgumentList.Add(GetRMM.rdp ?? string.Empty);
            using var p = Process.Start(pStartInfo);
            var errorOutput = p.StandardError.ReadToEndAsync();
            string s = p.StandardOutput.ReadToEnd();
            string ret = Convert.ToString(Regex.Match(s, "Installer token has expired"));
            if (!ret.Equals(string.Empty))
            {
                status = "Expired";
                File.WriteAllText("activation", status);

            }
            else
            {
                status = "Success";
            }

            Debug.WriteLine(s);
            s = await errorOutput;
            Debug.WriteLine(s);
            p.WaitForExit();
            GetRMM.RmmActivationRun = false;
            GetRMM.agentType = string.Empty;
            GetRMM.clientID = string.Empty;
            GetRMM.rdp = string.Empty;
            GetRMM.siteID = string.Empty;
            return status;
        }

        public async Task<bool> IsRMMinstall()
        {
            bool isTaltedexRMM = false;
            await Task.Run(() =>
            {
                string mainDir = DirectoryManager.Local86AppPath() ?? "";
                string GuardDir = $"{mainDir}RMM\\";
                string command = $"cd {GuardDir} && dir";
                ProcessStartInfo pStartInfo = new ProcessStartInfo();
                pStartInfo.FileName = "cmd.exe";
                pStartInfo.CreateNoWindow = true;
                pStartInfo.UseShellExecute = false;
                pStartInfo.RedirectStandardOutput = true;
                pStartInfo.RedirectStandardError = true;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pStartInfo.Arguments = "/c " + command;
                using var p = Process.Start(pStartInfo);
                var errorOutput = p.StandardError.ReadToEndAsync();
                string s = p.StandardOutput.ReadToEnd();
                string agentExe = Convert.ToString(Regex.Match(s, "obmenormmagent\\.exe"));
                string uninstallerExe = Convert.ToString(Regex.Match(s, "unins000\\.exe"));
                if (!agentExe.Equals(string.Empty))
                {
                    if (!uninstallerExe.Equals(string.Empty))
                    {
                        Debug.WriteLine("RMM ready..");
                        isTaltedexRMM = true;
                    }
                }
                s = errorOutput.Result;
                Debug.WriteLine(s);
                p.WaitForExit();
            });
            return isTaltedexRMM;
        }

        public async Task Win_x86_RMM_START()
        {
            ServiceController controller = new ServiceController("mesh agent");
            controller.Start();
        }
        public async Task Win_x86_RMM_STOP()
        {
            ServiceController controller = new ServiceController("mesh agent");
            controller.Stop();
        }

        public async Task<bool> IsRMMagentrunning()
        {
            bool isRunning = false;
            string mainDirMeshAgent = DirectoryManager.Local86MeshAgent() ?? "";
            string command = "cd " + mainDirMeshAgent + " && meshagent.exe state";
            await Task.Run(() =>
            {
                ProcessStartInfo pStartInfo = new ProcessStartInfo();
                pStartInfo.FileName = "cmd.exe";
                pStartInfo.CreateNoWindow = true;
                pStartInfo.UseShellExecute = false;
                pStartInfo.RedirectStandardOutput = true;
                pStartInfo.RedirectStandardError = true;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pStartInfo.Arguments = "/c " + command;
                using var p = Process.Start(pStartInfo);
                var errorOutput = p.StandardError.ReadToEndAsync();
                string s = p.StandardOutput.ReadToEnd();
                string running = Convert.ToString(Regex.Match(s, "RUNNING"));
                if (!running.Equals(string.Empty))
                {
                    Debug.WriteLine("meshagent running");
                    isRunning = true;
                }
                s = errorOutput.Result;
                Debug.WriteLine(s);
                p.WaitForExit();
            });
            return isRunning;
        }

        public async Task<bool> IsRMMmeshagentInstall()
        {
            bool isInstall = false;
            string mainDirMeshAgent = DirectoryManager.Local86AppPath() + "RMM";
            string command = "cd " + mainDirMeshAgent + " && dir";
            await Task.Run(async () =>
            {
                ProcessStartInfo pStartInfo = new ProcessStartInfo();
                pStartInfo.FileName = "cmd.exe";
                pStartInfo.CreateNoWindow = true;
                pStartInfo.UseShellExecute = false;
                pStartInfo.RedirectStandardOutput = true;
                pStartInfo.RedirectStandardError = true;
                pStartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                pStartInfo.Arguments = "/c " + command;
                using var p = Process.Start(pStartInfo);
                var errorOutput = p.StandardError.ReadToEndAsync();
                string s = p.StandardOutput.ReadToEnd();
                string meshagentExe = Convert.ToString(Regex.Match(s, "meshagent\\.exe"));
                if (!meshagentExe.Equals(string.Empty))
                {
                    isInstall = true;
                }
                s = errorOutput.Result;
                Debug.WriteLine(s);
                p.WaitForExit();
            });
            return isInstall;
        }
    }
}
