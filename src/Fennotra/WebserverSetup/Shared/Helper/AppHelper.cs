using System;
using System.Runtime.InteropServices;
using System.Text;

namespace Fennotra.WebserverSetup.Shared.Helper
{
    public static class AppHelper
    {
        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetGetConnection(string localName, StringBuilder remoteName, ref int length);

        /// <summary>
        /// Parses the enum member by name, ignoring case; text that names none gives defaultValue.
        /// </summary>
        public static T ParseToEnum<T>(string value, T defaultValue) where T : struct
        {
            return Enum.TryParse(value, true, out T result) && Enum.IsDefined(typeof(T), result) ? result : defaultValue;
        }

        /// <summary>
        /// A path on a mapped network drive becomes its UNC path, e.g. Z:\Scripts gives
        /// \\server\share\Scripts; any other path is returned unchanged.
        /// </summary>
        public static string GetUNCPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.Length < 2 || path[1] != ':')
            {
                return path;
            }
            try
            {
                var remoteName = new StringBuilder(512);
                int length = remoteName.Capacity;
                if (WNetGetConnection(path.Substring(0, 2), remoteName, ref length) == 0)
                {
                    return remoteName.ToString().TrimEnd('\\') + path.Substring(2);
                }
            }
            catch (Exception)
            {
                // mpr.dll is missing off Windows; the path stays as it is.
            }
            return path;
        }

        /// <summary>
        /// A local path becomes its administrative share on this machine, e.g. C:\x gives
        /// \\MACHINE\C$\x.
        /// </summary>
        public static string GetUNCPath2(string path)
        {
            return $@"\\{Environment.MachineName}\{path[0]}${path.Substring(2)}";
        }
    }
}
