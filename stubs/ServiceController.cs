// Stand-in for the Windows Service Control Manager (System.ServiceProcess), which Mono can't reach on Linux.
// Only what CalneLia_Common calls; each service's state lives in this process and every service starts Running.
using System.Collections.Generic;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, StartPending, StopPending, Running, ContinuePending, PausePending, Paused }

    public class ServiceController : IDisposable
    {
        static readonly Dictionary<string, ServiceControllerStatus> states = new Dictionary<string, ServiceControllerStatus>();
        readonly string name;
        public ServiceController(string name) { this.name = name; }
        public ServiceControllerStatus Status { get { lock (states) return states.TryGetValue(name, out var s) ? s : ServiceControllerStatus.Running; } }
        public void Start() { lock (states) states[name] = ServiceControllerStatus.Running; }
        public void Stop() { lock (states) states[name] = ServiceControllerStatus.Stopped; }
        public void Refresh() { }
        public void WaitForStatus(ServiceControllerStatus desired, TimeSpan timeout)
        {
            if (Status != desired) throw new TimeoutException("Time out has expired and the operation has not been completed.");
        }
        public void Dispose() { }
    }
}
