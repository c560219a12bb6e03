// A plain stand-in for the Windows service manager, for running k7wsss where there is none (Mono on Linux).
// Each service is a file named after it in the folder that SERVICES_DIR names (the current folder when unset),
// holding its status word (Running, Stopped, ...).
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        string strName;
        string strFile;

        public ServiceController(string name)
        {
            strName = name;
            strFile = Path.Combine(Environment.GetEnvironmentVariable("SERVICES_DIR") ?? "", name);
        }

        public ServiceControllerStatus Status { get; private set; }

        public void Refresh()
        {
            if (!File.Exists(strFile))
            {
                throw new InvalidOperationException("Service " + strName + " was not found");
            }
            Status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(strFile).Trim());
        }

        public void Stop()
        {
            File.WriteAllText(strFile, ServiceControllerStatus.Stopped.ToString());
        }

        public void Dispose()
        {
        }
    }
}
