using System.Runtime.InteropServices;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class Win32APIDllWrapper
    {
        /// <summary>
        /// Adds the folder to the search path that Windows uses to load native DLLs.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern bool SetDllDirectory(string lpPathName);
    }
}
