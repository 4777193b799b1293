// Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController,
// compiled into ObmeNo on non-Windows builds only. Each service's status is kept in the file
// services/<name> of the working folder (the drive root of DirectoryManager's Windows paths here), where
// other stand-ins read it, e.g. "meshagent.exe state"; nothing is started or stopped on this machine.
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class TimeoutException : SystemException
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        private string StatusFile => Path.Combine("services", ServiceName.ToLowerInvariant());

        public ServiceControllerStatus Status =>
            File.Exists(StatusFile) && Enum.TryParse(File.ReadAllText(StatusFile).Trim(), out ServiceControllerStatus status)
                ? status : ServiceControllerStatus.Stopped;

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime end = DateTime.UtcNow + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow >= end)
                    throw new TimeoutException($"{ServiceName} did not reach {desiredStatus} within {timeout.TotalSeconds} s");
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            Directory.CreateDirectory("services");
            File.WriteAllText(StatusFile, status + Environment.NewLine);
            Console.WriteLine($"[service manager stand-in] {ServiceName}: {status}");
        }
    }
}
