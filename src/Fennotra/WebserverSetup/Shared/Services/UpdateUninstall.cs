/*
 * Keeps the program's entry in the Windows list of installed programs. UpdateVersion always writes
 * one fixed subkey named VariableName.WEBSERVERNAME. DeleteAllUninstalls removes every subkey
 * whose DisplayName matches, whatever its subkey name, so it also clears entries written under
 * other names. Both members work under HKLM and need rights to write there.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace Fennotra.WebserverSetup.Shared.Services
{
    /// <summary>
    /// The program's entry in the Windows list of installed programs, under
    /// HKLM\VariableName.UNINSTALL_KEY.
    /// </summary>
    public class UpdateUninstall
    {
        private readonly string _displayName;
        private readonly string _installLocation;

        public UpdateUninstall(string displayName, string installLocation)
        {
            _displayName = displayName;
            _installLocation = installLocation;
        }

        /// <summary>
        /// Removes every entry whose DisplayName is this program's.
        /// </summary>
        public void DeleteAllUninstalls()
        {
            // The key is opened writable because subkeys are deleted. If the key is missing there
            // is nothing to remove.
            using (RegistryKey uninstall = Registry.LocalMachine.OpenSubKey(VariableName.UNINSTALL_KEY, true))
            {
                if (uninstall == null)
                {
                    return;
                }
                // GetSubKeyNames returns an array snapshot, so deleting subkeys inside the loop
                // does not disturb the enumeration.
                foreach (string name in uninstall.GetSubKeyNames())
                {
                    using (RegistryKey entry = uninstall.OpenSubKey(name))
                    {
                        // An entry that cannot be opened, or whose DisplayName is missing or not a
                        // string, is kept. The using block closes the entry before its tree is
                        // deleted.
                        if (entry?.GetValue(VariableName.DISPLAY_NAME_KEY) as string != _displayName)
                        {
                            continue;
                        }
                    }
                    uninstall.DeleteSubKeyTree(name);
                }
            }
        }

        public void UpdateVersion(string version)
        {
            // CreateSubKey opens the entry when it already exists, so a repeated call overwrites
            // the same values instead of adding a second entry.
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(VariableName.UNINSTALL_KEY + @"\" + VariableName.WEBSERVERNAME))
            {
                entry.SetValue(VariableName.DISPLAY_NAME_KEY, _displayName);
                // Trim drops surrounding whitespace: " 2.1.0\r\n" is stored as "2.1.0". A null
                // version throws.
                entry.SetValue("DisplayVersion", version.Trim());
                entry.SetValue("InstallLocation", _installLocation);
                // Windows lists no entry without it: the Uninstall.exe beside the running program.
                entry.SetValue("UninstallString", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Uninstall.exe") + "\"");
            }
        }
    }
}
