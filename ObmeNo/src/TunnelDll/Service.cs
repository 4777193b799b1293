// The SASE tunnel runs as a Windows service that starts this program again with
// "/service <config file> <pid>"; that process hands over to tunnel.dll (WireGuard's
// embeddable-dll-service). Here: the service's install/remove through advapi32, its entry
// point, the locked-down config folder, and the lookup of its WireGuard adapter.
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using ObmeNo.Dir;
using ObmeNo.Log;

namespace ObmeNo.TunnelDll
{
    public static class Service
    {
        private const string ServicePrefix = "WireGuardTunnel$";

        private const uint ScManagerAllAccess = 0xF003F;
        private const uint ServiceAllAccess = 0xF01FF;
        private const uint ServiceWin32OwnProcess = 0x10;
        private const uint ServiceDemandStart = 3;
        private const uint ServiceErrorNormal = 1;
        private const uint ServiceConfigServiceSidInfo = 5;
        private const uint ServiceSidTypeUnrestricted = 1;
        private const uint ServiceControlStop = 1;

        private const int ErrorServiceCannotAcceptCtrl = 1061;
        private const int ErrorServiceDoesNotExist = 1060;
        private const int ErrorServiceNotActive = 1062;
        private const int ErrorServiceMarkedForDelete = 1072;

        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceSidInfo
        {
            public uint ServiceSidType;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ServiceStatus
        {
            public uint ServiceType, CurrentState, ControlsAccepted, Win32ExitCode,
                ServiceSpecificExitCode, CheckPoint, WaitHint;
        }

        [DllImport("tunnel.dll", EntryPoint = "WireGuardTunnelService", CharSet = CharSet.Unicode,
            CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.U1)]   // a Go bool: one byte
        private static extern bool WireGuardTunnelService(string confFile);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenSCManager(string machineName, string databaseName, uint access);

        [DllImport("advapi32.dll", EntryPoint = "OpenServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr OpenService(IntPtr scManager, string serviceName, uint access);

        [DllImport("advapi32.dll", EntryPoint = "CreateServiceW", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr CreateService(IntPtr scManager, string serviceName, string displayName,
            uint access, uint serviceType, uint startType, uint errorControl, string binaryPathName,
            string loadOrderGroup, IntPtr tagId, string dependencies, string serviceStartName, string password);

        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2W", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ChangeServiceConfig2(IntPtr service, uint infoLevel, ref ServiceSidInfo info);

        [DllImport("advapi32.dll", EntryPoint = "StartServiceW", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool StartService(IntPtr service, uint argCount, IntPtr args);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ControlService(IntPtr service, uint control, out ServiceStatus status);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DeleteService(IntPtr service);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseServiceHandle(IntPtr handle);

        private static volatile bool noServiceManagerLogged;

        /// <summary>
        /// Creates the folder of DirectoryManager.Local86SASEConf() and, on Windows, leaves it to
        /// SYSTEM and Administrators only (inheritance off). Failures are logged, never thrown.
        /// </summary>
        public static void SaseDirSecure()
        {
            string configFile = DirectoryManager.Local86SASEConf();
            // DirectoryManager builds Windows paths with '\'; elsewhere Path.GetDirectoryName would give ""
            int cut = configFile.LastIndexOf('\\');
            if (cut < 0)
                return;
            string folder = configFile.Substring(0, cut + 1);

            try
            {
                DirectoryInfo directory = Directory.CreateDirectory(folder);
                if (OperatingSystem.IsWindows())
                {
                    var security = new DirectorySecurity();
                    security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
                    foreach (WellKnownSidType sid in new[] { WellKnownSidType.LocalSystemSid, WellKnownSidType.BuiltinAdministratorsSid })
                    {
                        security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sid, null),
                            FileSystemRights.FullControl,
                            InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                            PropagationFlags.None, AccessControlType.Allow));
                    }
                    directory.SetAccessControl(security);
                }
            }
            catch (Exception e)
            {
                HelpReport.LogInfo($"Error: SASE config folder not secured: {e.Message}");
            }
        }

        /// <summary>
        /// Installs and starts the tunnel service for <paramref name="configFile"/>
        /// ("WireGuardTunnel$" + file name without extension), replacing an existing one of that name.
        /// With <paramref name="ephemeral"/> the service is deleted once started: it disappears when it stops.
        /// </summary>
        /// <exception cref="Win32Exception">the service manager refused a step</exception>
        /// <exception cref="DllNotFoundException">no advapi32 (not Windows)</exception>
        public static void Add(string configFile, bool ephemeral)
        {
            string name = TunnelName(configFile);
            string serviceName = ServicePrefix + name;
            string command = $"\"{Environment.ProcessPath}\" /service \"{Path.GetFullPath(configFile)}\" {Environment.ProcessId}";

            IntPtr scm = OpenSCManager(null, null, ScManagerAllAccess);
            if (scm == IntPtr.Zero)
                throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the service manager");
            try
            {
                StopAndDelete(scm, serviceName);

                IntPtr service = IntPtr.Zero;
                for (int attempt = 0; service == IntPtr.Zero; attempt++)
                {
                    service = CreateService(scm, serviceName, $"ObmeNo 360 Guard SASE: {name}", ServiceAllAccess,
                        ServiceWin32OwnProcess, ServiceDemandStart, ServiceErrorNormal, command,
                        null, IntPtr.Zero, "Nsi\0TcpIp\0", null, null);
                    if (service != IntPtr.Zero)
                        break;
                    int error = Marshal.GetLastWin32Error();
                    // an old instance still stopping keeps its name until it is gone
                    if (error != ErrorServiceMarkedForDelete || attempt >= 40)
                        throw new Win32Exception(error, $"Cannot create service {serviceName}");
                    Thread.Sleep(250);
                }

                try
                {
                    var sidInfo = new ServiceSidInfo { ServiceSidType = ServiceSidTypeUnrestricted };
                    if (!ChangeServiceConfig2(service, ServiceConfigServiceSidInfo, ref sidInfo))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot set the SID type of {serviceName}");
                    if (!StartService(service, 0, IntPtr.Zero))
                        throw new Win32Exception(Marshal.GetLastWin32Error(), $"Cannot start service {serviceName}");
                }
                catch
                {
                    DeleteService(service);
                    CloseServiceHandle(service);
                    throw;
                }

                if (ephemeral && !DeleteService(service))
                    Trace.WriteLine($"Tunnel service {serviceName} not marked for deletion: {Marshal.GetLastWin32Error()}");
                CloseServiceHandle(service);
                HelpReport.LogInfo($"SASE tunnel service {serviceName} started");
            }
            finally
            {
                CloseServiceHandle(scm);
            }
        }

        /// <summary>
        /// The service process's work (Main's "/service" branch): runs the tunnel until the service
        /// stops. Returns tunnel.dll's result, false when tunnel.dll cannot be loaded.
        /// </summary>
        public static bool Run(string configFile)
        {
            try
            {
                return WireGuardTunnelService(configFile);
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                HelpReport.LogInfo($"Error: tunnel.dll unusable: {e.Message}");
                return false;
            }
        }

        /// <summary>
        /// Stops and deletes the tunnel service of <paramref name="configFile"/>; returns at once when
        /// there is none, or no service manager at all (not Windows). With <paramref name="waitForDriver"/>
        /// it then waits (at most about 15 s) for the tunnel's adapter to disappear.
        /// </summary>
        /// <exception cref="Win32Exception">the service manager refused (e.g. access denied)</exception>
        public static void Remove(string configFile, bool waitForDriver)
        {
            string name = TunnelName(configFile);
            try
            {
                IntPtr scm = OpenSCManager(null, null, ScManagerAllAccess);
                if (scm == IntPtr.Zero)
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "Cannot open the service manager");
                try
                {
                    if (!StopAndDelete(scm, ServicePrefix + name))
                        return;
                }
                finally
                {
                    CloseServiceHandle(scm);
                }
            }
            catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
            {
                if (!noServiceManagerLogged)
                {
                    noServiceManagerLogged = true;
                    Trace.WriteLine($"No service manager here, no tunnel service to remove: {e.Message}");
                }
                return;
            }

            if (!waitForDriver)
                return;
            for (int i = 0; i < 60; i++)
            {
                try
                {
                    using (GetAdapter(configFile)) { }
                }
                catch (Exception)
                {
                    return;   // adapter gone (or wireguard.dll unusable): nothing left to wait for
                }
                Thread.Sleep(250);
            }
            Trace.WriteLine($"Tunnel adapter {name} still present after removing its service");
        }

        /// <summary>Opens the WireGuard adapter of <paramref name="configFile"/>'s tunnel.</summary>
        /// <exception cref="Win32Exception">no such adapter (yet)</exception>
        /// <exception cref="DllNotFoundException">no wireguard.dll (always so off Windows)</exception>
        public static Driver.Adapter GetAdapter(string configFile)
        {
            return new Driver.Adapter(TunnelName(configFile));
        }

        // file name without extension, taking both '\' and '/' as separators on every OS
        private static string TunnelName(string configFile)
        {
            string file = configFile.Substring(Math.Max(configFile.LastIndexOf('\\'), configFile.LastIndexOf('/')) + 1);
            int dot = file.LastIndexOf('.');
            return dot > 0 ? file.Substring(0, dot) : file;
        }

        // false when the service does not exist; stop failures of a service already stopping are ignored
        private static bool StopAndDelete(IntPtr scm, string serviceName)
        {
            IntPtr service = OpenService(scm, serviceName, ServiceAllAccess);
            if (service == IntPtr.Zero)
            {
                int error = Marshal.GetLastWin32Error();
                if (error == ErrorServiceDoesNotExist)
                    return false;
                throw new Win32Exception(error, $"Cannot open service {serviceName}");
            }
            try
            {
                if (!ControlService(service, ServiceControlStop, out _))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorServiceNotActive && error != ErrorServiceCannotAcceptCtrl)
                        throw new Win32Exception(error, $"Cannot stop service {serviceName}");
                }
                if (!DeleteService(service))
                {
                    int error = Marshal.GetLastWin32Error();
                    if (error != ErrorServiceMarkedForDelete)
                        throw new Win32Exception(error, $"Cannot delete service {serviceName}");
                }
                return true;
            }
            finally
            {
                CloseServiceHandle(service);
            }
        }
    }
}
