using System;
using System.ServiceProcess;

namespace Win_Elite_App.Pages.OTB
{
    /// <summary>
    /// Stops and starts a Windows service, so the one-touch service reads Setting.ini again.
    /// Controlling a service needs administrator rights; a failure (such as a service that is not
    /// installed) is logged and the page goes on.
    /// </summary>
    public class RebootService
    {
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);

        public void stopService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        service.Stop();
                        service.WaitForStatus(ServiceControllerStatus.Stopped, Timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Stop service " + serviceName + " failed", ex.ToString());
            }
        }

        public void startService(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Running)
                    {
                        service.Start();
                        service.WaitForStatus(ServiceControllerStatus.Running, Timeout);
                    }
                }
            }
            catch (Exception ex)
            {
                AppLog.LogEX("Start service " + serviceName + " failed", ex.ToString());
            }
        }
    }
}
