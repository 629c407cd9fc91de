using System;
using Microsoft.Win32;

namespace DriveExportLIB
{
    public static class DetectEnvironment
    {
        public static bool IsMono()
        {
            return Type.GetType("Mono.Runtime") != null;
        }

        /// <summary>
        /// True when .NET Framework 4.5.2 (release 379893) or later is installed.
        /// </summary>
        public static bool VerifyMinimumDotNetVersion()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32).OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
            {
                object release = key?.GetValue("Release");
                return release != null && (int)release >= 379893;
            }
        }
    }
}
