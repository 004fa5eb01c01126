/*
 * Creates a uniquely named folder under the system temp directory, with a log writing to test.log
 * inside it, and deletes the whole folder on Dispose.
 */
using System;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services.Log;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// A fresh folder for one test, with a real log file in it; removed afterwards.
    /// </summary>
    public class TempFolder : IDisposable
    {
        public TempFolder()
        {
            // The Path property hides System.IO.Path inside this class, hence the fully qualified
            // names.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "wstest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path);
            Log = LogFactory.Create(System.IO.Path.Combine(Path, "test.log"));
        }

        public string Path { get; }

        public ILog Log { get; }

        /// <summary>
        /// Empty until the log has written its file.
        /// </summary>
        public string LogText => File.Exists(Log.LogFileName) ? File.ReadAllText(Log.LogFileName) : string.Empty;

        public string Combine(params string[] parts) => System.IO.Path.Combine(Path, System.IO.Path.Combine(parts));

        public void Dispose()
        {
            // An IOException, for example from a file still open, is swallowed so cleanup never
            // fails a test.
            try { Directory.Delete(Path, true); } catch (IOException) { }
        }
    }
}
