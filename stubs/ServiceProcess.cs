// Stand-in for Windows' service control manager: built with mcs into a System.ServiceProcess.dll that
// Mono loads through MONO_PATH in place of its own. Installed services are files in the folder
// Services/ beside the program, one a service, named after it and holding its status; Start and Stop
// rewrite that file and start or stop no process. Only the members that WelviFen calls.
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using Mono.Unix;
using Mono.Unix.Native;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        Running = 4
    }

    public class ServiceBase : Component
    {
        public string ServiceName { get; set; }

        protected virtual void OnStart(string[] args)
        {
        }

        protected virtual void OnStop()
        {
        }

        // Runs the service until SIGTERM or SIGINT, as the service control manager would until it is told to stop.
        public static void Run(ServiceBase service)
        {
            service.OnStart(new string[0]);
            UnixSignal.WaitAny(new[] { new UnixSignal(Signum.SIGTERM), new UnixSignal(Signum.SIGINT) });
            service.OnStop();
        }
    }

    public class ServiceController : Component
    {
        private static readonly string mFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Services");

        public ServiceController(string name)
        {
            ServiceName = name;
        }

        public string ServiceName { get; private set; }

        public ServiceControllerStatus Status
        {
            get
            {
                string status = File.ReadAllText(Path.Combine(mFolder, ServiceName)).Trim();
                return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), status);
            }
        }

        public static ServiceController[] GetServices()
        {
            return Directory.GetFiles(mFolder).Select(file => new ServiceController(Path.GetFileName(file))).ToArray();
        }

        public void Start()
        {
            File.WriteAllText(Path.Combine(mFolder, ServiceName), ServiceControllerStatus.Running + "\n");
        }

        public void Stop()
        {
            File.WriteAllText(Path.Combine(mFolder, ServiceName), ServiceControllerStatus.Stopped + "\n");
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus)
        {
            WaitForStatus(desiredStatus, TimeSpan.MaxValue);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime start = DateTime.UtcNow;
            while (Status != desiredStatus)
            {
                if (DateTime.UtcNow - start > timeout)
                    throw new TimeoutException("Service " + ServiceName + " did not reach " + desiredStatus);
                Thread.Sleep(250);
            }
        }

        public void Close()
        {
        }
    }
}
