// Stand-in for dotNetFx40_Full_setup.exe, the .NET Framework 4 setup, run as
// /q /norestart /log FILE: records the full profile as installed where that setup does
// (HKLM\SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full, DWORD Install=1), logs so to FILE and
// exits 0.
using System;
using System.IO;
using Microsoft.Win32;

namespace StandIn
{
    public static class DotNetSetup
    {
        public static int Run(string[] args)
        {
            using (RegistryKey full = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
            {
                full.SetValue("Install", 1, RegistryValueKind.DWord);
            }
            int log = Array.IndexOf(args, "/log");
            if (log >= 0)
            {
                File.AppendAllText(args[log + 1], "The .NET Framework 4 full profile is installed." + Environment.NewLine);
            }
            return 0;
        }
    }
}
