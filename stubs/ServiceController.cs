// Stand-in for the service control manager (Mono's System.ServiceProcess.ServiceController is not
// implemented): each service's state is the value State under
// HKLM\SYSTEM\CurrentControlSet\Services\<name>, Stopped when none is recorded.
using System;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Obrotro.Cds.CdsController
{
    internal sealed class ServiceController : IDisposable
    {
        private readonly string _key;

        internal ServiceController(string name)
        {
            _key = @"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + name;
        }

        internal ServiceControllerStatus Status =>
            Enum.TryParse(Registry.GetValue(_key, "State", null) as string, out ServiceControllerStatus status) ? status : ServiceControllerStatus.Stopped;

        internal void Start() => Registry.SetValue(_key, "State", ServiceControllerStatus.Running.ToString());

        internal void Stop() => Registry.SetValue(_key, "State", ServiceControllerStatus.Stopped.ToString());

        internal void WaitForStatus(ServiceControllerStatus status, TimeSpan timeout)
        {
            if (Status != status)
            {
                throw new System.TimeoutException("The service did not reach " + status);
            }
        }

        public void Dispose()
        {
        }
    }
}
