/*
 * Puts file checks, line reads and writes, byte writes, deletion and moves behind one interface,
 * each taking paths as strings.
 */
using System.Collections.Generic;

namespace Fennotra.WebserverSetup.Shared.Services.Interfaces
{
    public interface IFileOperation
    {
        bool FileExists(string path);

        string[] ReadAllLines(string path);

        void WriteToFile(string path, IEnumerable<string> lines);

        void WriteAllBytes(string path, byte[] bytes);

        void FileDelete(string path);

        void FileMove(string source, string destination);
    }
}
