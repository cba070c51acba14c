// Stand-in for the JCS OSVersionInfo helper, which is not served: only the members the crash report
// and the program's start log read, computed from this machine.
using System;

namespace JCS
{
    public static class OSVersionInfo
    {
        public static string Name
        {
            get { return Environment.OSVersion.Platform.ToString(); }
        }

        public static string Edition
        {
            get { return Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit"; }
        }

        public static string ServicePack
        {
            get { return Environment.OSVersion.ServicePack; }
        }

        public static string VersionString
        {
            get { return Environment.OSVersion.Version.ToString(); }
        }

        public static string ProcessorArchitecture
        {
            get { return Environment.Is64BitProcess ? "64 bit" : "32 bit"; }
        }
    }
}
