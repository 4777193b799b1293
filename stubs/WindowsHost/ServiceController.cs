// Stand-in for the Windows service control manager behind System.ServiceProcess.ServiceController,
// compiled into ObmeNo on non-Windows builds only. Each service's status is kept in memory while the
// program runs; nothing is started or stopped on this machine.
using System.Collections.Concurrent;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
    }

    public class ServiceController
    {
        private static readonly ConcurrentDictionary<string, ServiceControllerStatus> statuses = new(StringComparer.OrdinalIgnoreCase);

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; }

        public ServiceControllerStatus Status => statuses.GetOrAdd(ServiceName, ServiceControllerStatus.Stopped);

        public void Start() => SetStatus(ServiceControllerStatus.Running);

        public void Stop() => SetStatus(ServiceControllerStatus.Stopped);

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            while (Status != desiredStatus)
            {
                Thread.Sleep(250);
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            statuses[ServiceName] = status;
            Console.WriteLine($"[service manager stand-in] {ServiceName}: {status}");
        }
    }
}
