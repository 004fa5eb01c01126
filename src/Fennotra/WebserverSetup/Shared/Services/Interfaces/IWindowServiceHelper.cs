/*
 * Checks by name whether a Windows service is installed or stopped, and starts a service.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IWindowServiceHelper
    {
        bool IsServiceInstalled(string serviceName);

        bool IsServiceStop(string serviceName);

        void StartService(string serviceName);
    }
}
