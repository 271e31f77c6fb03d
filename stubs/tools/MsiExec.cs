// Stand-in for msiexec.exe, the Windows installer, for the stand-in packages. A package here is a
// text file of NAME=VALUE lines (# starts a comment): ProductCode, ProductName, ProductVersion and
// Services (a comma-separated list).
//   msiexec.exe /i PACKAGE /qn       writes the product's uninstall entry, under its product code,
//                                    and registers its services, stopped
//   msiexec.exe /x PRODUCTCODE /qn   unregisters the services and deletes the entry (1605 when
//                                    the product is not installed)
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32;

namespace StandIn
{
    public static class MsiExec
    {
        private const string UNINSTALL = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

        public static int Run(string[] args)
        {
            if (args[0].Equals("/i", StringComparison.OrdinalIgnoreCase))
            {
                Dictionary<string, string> package = new Dictionary<string, string>();
                foreach (string line in File.ReadAllLines(args[1]))
                {
                    if (!line.StartsWith("#"))
                    {
                        package[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
                    }
                }
                using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(UNINSTALL + package["ProductCode"]))
                {
                    entry.SetValue("DisplayName", package["ProductName"]);
                    entry.SetValue("DisplayVersion", package["ProductVersion"]);
                    entry.SetValue("UninstallString", "MsiExec.exe /X" + package["ProductCode"]);
                    entry.SetValue("Services", package["Services"]);
                }
                foreach (string service in package["Services"].Split(','))
                {
                    ServiceControl.Register(service);
                }
                return 0;
            }
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(UNINSTALL + args[1]))
            {
                if (entry == null)
                {
                    return 1605;
                }
                foreach (string service in ((string)entry.GetValue("Services")).Split(','))
                {
                    ServiceControl.Unregister(service);
                }
            }
            Registry.LocalMachine.DeleteSubKeyTree(UNINSTALL + args[1]);
            return 0;
        }
    }
}
