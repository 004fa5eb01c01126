using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// Runs a program without a window. Each output and error line is logged and reported to its
    /// callback on the calling thread, so a callback may touch the UI.
    /// </summary>
    public class HostCmdExecuter : IHostCmdExecuter
    {
        private readonly ILog _log;

        public HostCmdExecuter(ILog log)
        {
            _log = log;
        }

        public void Execute(string cmd, string args, string workingDir, Action outputCallback = null, Action errorCallback = null, bool waitForExit = true)
        {
            _log.Write($"Execute: {cmd} {args}");
            var startInfo = new ProcessStartInfo(cmd, args)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = waitForExit,
                RedirectStandardError = waitForExit
            };
            if (!string.IsNullOrEmpty(workingDir))
            {
                startInfo.WorkingDirectory = workingDir;
            }
            using (Process process = Process.Start(startInfo))
            {
                if (!waitForExit)
                {
                    return;
                }
                // Errors are gathered on another thread while the output is read here, so that
                // neither pipe can fill up and stop the program.
                var errors = new ConcurrentQueue<string>();
                process.ErrorDataReceived += (sender, e) => { if (e.Data != null) errors.Enqueue(e.Data); };
                process.BeginErrorReadLine();
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    _log.Write(line);
                    outputCallback?.Invoke();
                }
                process.WaitForExit();
                while (errors.TryDequeue(out line))
                {
                    _log.Write("Error: " + line);
                    errorCallback?.Invoke();
                }
                _log.Write($"Exit code of {cmd}: {process.ExitCode}");
            }
        }
    }
}
