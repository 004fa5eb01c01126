/*
 * Gives each test its own repository server rooted in a "server" subfolder of a fresh TempFolder,
 * and publishes that server's address through a process-wide environment variable so code under
 * test can find it. Tests write plain files with Put and 7z packages with PutPackage, both under
 * the same server folder, and AppDir prepares an installation folder holding the archiver
 * executable. Dispose clears the variable, then stops the server, then deletes the folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services.Log;
using Stubs;

namespace Fennotra.WebserverSetup.Shared.Tests
{
    /// <summary>
    /// The repository stand-in serving a temporary folder, set as FennotraRepo, with helpers that
    /// write its files.
    /// </summary>
    public class Repository : IDisposable
    {
        public Repository()
        {
            // The Folder property initializer has already run before this constructor body, so the
            // server's folder path is valid here.
            Server = new RepositoryServer(Folder.Combine("server"));
            // The variable is process-wide, so overlapping Repository instances leave it pointing
            // at whichever server was created last.
            Environment.SetEnvironmentVariable(VariableName.ENV_VARIABLE, Server.Address);
        }

        public TempFolder Folder { get; } = new TempFolder();

        public RepositoryServer Server { get; }

        public ILog Log => Folder.Log;

        public string ServerFile(string path) => Folder.Combine("server", path);

        public void Put(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ServerFile(path)));
            File.WriteAllText(ServerFile(path), text);
        }

        /// <summary>
        /// Packs each (path, text) pair into a 7z package at the given server path.
        /// </summary>
        public void PutPackage(string path, params string[] pathsAndTexts)
        {
            // A fresh folder per call keeps the files of one package out of any other.
            string content = Folder.Combine("content-" + Guid.NewGuid().ToString("N"));
            // Arguments alternate path and text: ("a/b.txt", "hi") writes one file
            // content-<guid>/a/b.txt holding "hi"; an odd count reads past the end of the array
            // and throws.
            for (int i = 0; i < pathsAndTexts.Length; i += 2)
            {
                string file = Path.Combine(content, pathsAndTexts[i]);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                File.WriteAllText(file, pathsAndTexts[i + 1]);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(ServerFile(path)));
            Pack(ServerFile(path), content);
        }

        public static void Pack(string archive, string contentDir)
        {
            // The * is expanded inside contentDir, so archive entries are stored relative to that
            // folder's root.
            Run("7z", $"a -t7z \"{archive}\" *", contentDir);
        }

        /// <summary>
        /// An installation folder holding the 7zDec stand-in.
        /// </summary>
        public string AppDir()
        {
            string appDir = Folder.Combine("app");
            Directory.CreateDirectory(appDir);
            string dec = Path.Combine(appDir, VariableName.ARCHIVER);
            // Overwrite is on so repeated calls within one test do not fail.
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, VariableName.ARCHIVER), dec, true);
            Run("chmod", $"+x \"{dec}\"", appDir);
            return appDir;
        }

        private static void Run(string cmd, string args, string workingDir)
        {
            using (var process = Process.Start(new ProcessStartInfo(cmd, args) { WorkingDirectory = workingDir, UseShellExecute = false, RedirectStandardOutput = true }))
            {
                // Output is read to the end before waiting so the child cannot block on a full
                // output pipe.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            // The server is stopped before the folder it serves from is deleted.
            Environment.SetEnvironmentVariable(VariableName.ENV_VARIABLE, null);
            Server.Dispose();
            Folder.Dispose();
        }
    }
}
