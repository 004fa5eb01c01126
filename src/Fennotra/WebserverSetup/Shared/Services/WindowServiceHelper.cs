/*
 * Finds, stops and starts Windows services by name with ServiceController. Both stop and start
 * check installation first, through a lookup that matches the service name or the display name.
 * Each member catches its own exceptions and logs them. IsServiceInstalled and IsServiceStop turn
 * a failure into false, and StartService simply returns.
 */
using System;
using System.Linq;
using System.ServiceProcess;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    public class WindowServiceHelper : IWindowServiceHelper
    {
        private readonly ILog _log;

        public WindowServiceHelper(ILog log)
        {
            _log = log;
        }

        public bool IsServiceInstalled(string serviceName)
        {
            try
            {
                // The name matches either the service name or the display name of a service on the
                // local machine.
                return ServiceController.GetServices().Any(s => s.ServiceName == serviceName || s.DisplayName == serviceName);
            }
            catch (Exception ex)
            {
                _log.Write($"Error to find the service {serviceName}: {ex.Message}");
                // A failed lookup reads as not installed.
                return false;
            }
        }

        /// <summary>
        /// Stops a running service and waits for it. True when the service is stopped or not installed.
        /// </summary>
        public bool IsServiceStop(string serviceName)
        {
            try
            {
                // Checked first because querying the status of a service that does not exist
                // throws.
                if (!IsServiceInstalled(serviceName))
                {
                    return true;
                }
                using (var service = new ServiceController(serviceName))
                {
                    if (service.Status != ServiceControllerStatus.Stopped)
                    {
                        // A stop that is already pending is only waited on, not requested again.
                        if (service.Status != ServiceControllerStatus.StopPending)
                        {
                            service.Stop();
                        }
                        // After 30 seconds without reaching Stopped, WaitForStatus throws a
                        // timeout, and the catch logs it and returns false.
                        service.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                        _log.Write($"Service {serviceName} stopped");
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                _log.Write($"Error to stop the service {serviceName}: {ex.Message}");
                return false;
            }
        }

        public void StartService(string serviceName)
        {
            try
            {
                if (!IsServiceInstalled(serviceName))
                {
                    return;
                }
                using (var service = new ServiceController(serviceName))
                {
                    // Only a Stopped service is started; a running or pending one is left as it
                    // is.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        service.Start();
                        // A service that is not Running within 30 seconds throws; this is logged,
                        // and the caller gets no signal of the failure.
                        service.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(30));
                        _log.Write($"Service {serviceName} started");
                    }
                }
            }
            catch (Exception ex)
            {
                _log.Write($"Error to start the service {serviceName}: {ex.Message}");
            }
        }
    }
}
