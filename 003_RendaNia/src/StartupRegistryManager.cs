/*
 * Manages a value named softwareName under the current user's Run key, which Windows runs at
 * logon. The command stored is the quoted program path followed by any parameters. Every method
 * catches all exceptions and returns false, so a missing key or denied access shows only as a
 * false result.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace RendaNia
{
    public static class StartupRegistryManager
    {
        private static String m_baseKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";

        public static bool IsRegistryChecked(String softwareName)
        {
            try
            {
                // If the Run key does not exist, rk is null; the resulting exception is caught and
                // the method returns false.
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(m_baseKey))
                {
                    if (rk.GetValue(softwareName) != null) // we are checked
                        return true;
                }
            }
            catch
            {}
            return false;
        }

        public static bool SetStartupProjectRegistry(String softwareName, String softwarePath, IList<String> startupParameters)
        {
            try
            {
                using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(m_baseKey, true))
                {
                    // The path is quoted so that a path with spaces stays one token. Parameters
                    // are appended unquoted, each after a space. Example: C:\A B\x.exe with
                    // ["-min"] gives "C:\A B\x.exe" -min.
                    String command = "\"" + softwarePath + "\"";
                    foreach (String startupParameter in startupParameters)
                        command += " " + startupParameter;
                    rk.SetValue(softwareName, command);
                    return true;
                }
            }
            catch
            { }
            return false;
        }

        public static bool RemoveStartupProjectRegistry(String softwareName)
        {
            try
            {
                // Checking first means an absent value returns false without calling DeleteValue.
                if (IsRegistryChecked(softwareName))
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(m_baseKey, true))
                    {
                        rk.DeleteValue(softwareName);
                        return true;
                    }
                }
            }
            catch
            {}
            return false;
        }
    }
}
