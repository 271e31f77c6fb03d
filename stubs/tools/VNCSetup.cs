// Stand-in for the VNC server's setup (VNCSetup.EXE) and for the uninstaller it leaves in the
// install folder (unins000.exe), both run silently (/VERYSILENT /NORESTART). The setup installs
// into %ProgramFiles%\UltraVNC, or where ProgramFiles is not set (not Windows) into a
// "Program Files" folder beside itself: it copies itself there as the uninstaller, writes the
// uninstall entry (DisplayName UltraVNC, DisplayVersion: this program's own version, 1.0.0.0,
// which the SIS catalog must list; InstallLocation; UninstallString) and registers the service
// uvnc_service. The uninstaller removes all three.
using System;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace StandIn
{
    public static class VNCSetup
    {
        private const string ENTRY = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\UltraVNC_is1";
        private const string SERVICE = "uvnc_service";

        public static int Install()
        {
            string self = Assembly.GetEntryAssembly().Location;
            string programFiles = Environment.GetEnvironmentVariable("ProgramFiles") ?? Path.Combine(Path.GetDirectoryName(self), "Program Files");
            string folder = Directory.CreateDirectory(Path.Combine(programFiles, "UltraVNC")).FullName;
            string uninstaller = Path.Combine(folder, "unins000.exe");
            File.Copy(self, uninstaller, true);
            using (RegistryKey entry = Registry.LocalMachine.CreateSubKey(ENTRY))
            {
                entry.SetValue("DisplayName", "UltraVNC");
                entry.SetValue("DisplayVersion", Assembly.GetEntryAssembly().GetName().Version.ToString());
                entry.SetValue("InstallLocation", folder);
                entry.SetValue("UninstallString", "\"" + uninstaller + "\"");
            }
            ServiceControl.Register(SERVICE);
            return 0;
        }

        public static int Uninstall()
        {
            using (RegistryKey entry = Registry.LocalMachine.OpenSubKey(ENTRY))
            {
                Directory.Delete((string)entry.GetValue("InstallLocation"), true);
            }
            Registry.LocalMachine.DeleteSubKeyTree(ENTRY);
            ServiceControl.Unregister(SERVICE);
            return 0;
        }
    }
}
