/*
 * File access for the setup. It reads and tests files, writes them, deletes them when present and
 * moves them over existing ones. Writes and moves build the missing target folders first.
 */
using System.Collections.Generic;
using System.IO;
using Fennotra.WebserverSetup.Shared.Services.Interfaces;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// File writes create the missing folders first, since the install folder does not exist yet
    /// on a fresh install.
    /// </summary>
    public class FileOperation : IFileOperation
    {
        public bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public string[] ReadAllLines(string path)
        {
            return File.ReadAllLines(path);
        }

        public void WriteToFile(string path, IEnumerable<string> lines)
        {
            CreateParentDirectory(path);
            File.WriteAllLines(path, lines);
        }

        public void WriteAllBytes(string path, byte[] bytes)
        {
            CreateParentDirectory(path);
            File.WriteAllBytes(path, bytes);
        }

        /// <summary>
        /// A missing file is not an error, so FileMove can call this for a destination that may not
        /// exist yet.
        /// </summary>
        public void FileDelete(string path)
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }

        /// <summary>
        /// An existing destination is replaced.
        /// </summary>
        public void FileMove(string source, string destination)
        {
            // File.Move throws when the destination exists, so any old file there is deleted
            // first, then its folder is made.
            FileDelete(destination);
            CreateParentDirectory(destination);
            File.Move(source, destination);
        }

        private static void CreateParentDirectory(string path)
        {
            // A bare file name gives an empty directory and a root path gives null, and
            // Directory.CreateDirectory would throw on either, so both are skipped.
            string directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
        }
    }
}
