using System;
using System.ServiceProcess;

namespace LorraRex.Reptile.Integration.IQRetail.Services 
{
    class RepairService
    {
        private ServiceController otherService;
      
        /// <summary>
        /// When restart is false nothing is touched and success is reported.
        /// </summary>
        public bool DoRepairService(string serviceName, bool restart)
        {
            otherService = new ServiceController(serviceName);
            bool serviceRestarted = true;
            if (restart)
            {
                serviceRestarted = RestartService(otherService);
            }
            otherService.Dispose();
            return serviceRestarted;
        }

        /// <summary>
        /// A single 10-second budget covers both the stop and the start. A service that is already
        /// stopped, for example after a crash, is only started. Any failure, including a timeout,
        /// returns false.
        /// </summary>
        public bool RestartService(ServiceController service)
        {
            double timeoutMilliseconds = 10000;

            try
            {
                int millisec1 = System.Environment.TickCount;
                TimeSpan timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds);
                if (service.Status != ServiceControllerStatus.Stopped)
                {
                    service.Stop();
                    service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                }

                // count the rest of the timeout
                int millisec2 = Environment.TickCount;
                // Example: if stopping took 3000 ms, the start may wait 7000 ms. If stopping used
                // the whole budget, the negative TimeSpan makes WaitForStatus throw, which returns
                // false.
                timeout = TimeSpan.FromMilliseconds(timeoutMilliseconds - (millisec2 - millisec1));

                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
            }
            catch
            {
                return false;
            }

            return true;
        }
    }
}
