/*
 * A log that names its file and writes one message per call.
 */
namespace Fennotra.WebserverSetup.Shared.Services.Log
{
    public interface ILog
    {
        string LogFileName { get; }

        void Write(string message);
    }
}
