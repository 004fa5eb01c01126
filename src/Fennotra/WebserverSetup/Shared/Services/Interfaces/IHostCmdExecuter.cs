/*
 * Runs a command with arguments in a working directory, with optional output and error callbacks;
 * by default it waits for exit.
 */
using System;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IHostCmdExecuter
    {
        void Execute(string cmd, string args, string workingDir, Action outputCallback = null, Action errorCallback = null, bool waitForExit = true);
    }
}
