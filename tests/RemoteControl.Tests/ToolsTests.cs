/*
 * Runs whole RSM and VNC passes of the module against setup programs in stubs/bin. It checks the
 * printed results, the status reports and what the tools leave in the registry. Each helper pass
 * first points the module at a freshly made SIS catalog, switches the tool on or off and clears
 * earlier reports, so every report is expected to appear again. Tests that need a clean machine
 * start with a disabled pass, which uninstalls whatever an earlier test left.
 */
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using Xunit;

namespace RemoteControl.Tests
{
    /// <summary>
    /// The RSM and VNC passes against the Windows stand-ins: install, upgrade, configure, uninstall.
    /// </summary>
    public class ToolsTests
    {
        /// <summary>
        /// Catalog entries are given as path=version; Bin ends in / so a file name can be appended.
        /// </summary>
        private static readonly string Bin = Path.Combine(TestSupport.Root, "stubs", "bin") + "/";
        private static readonly string Msi = TestSupport.Root + "/stubs/sis/RSM.msi=";

        /// <summary>
        /// Points the module at a SIS holding the package and DARMConfig, sets RSM enabled or not,
        /// with upgrades allowed, and returns what an RSM pass printed.
        /// </summary>
        private static string RSMPass(bool enabled, string package)
        {
            Program.Execute("config SIS URL=" + TestSupport.MakeSIS("rsm", "", package, Bin + "DARMConfig.exe=1.0.0.0"));
            // Now allows an older installed RSM to be upgraded during this pass.
            Program.Execute("config RemoteSupportManagerUpgradeStatus=Now");
            Program.Execute("config RemoteSupportManagerEnabled=" + enabled);
            TestSupport.ForgetReports();
            return TestSupport.Pass("ExecuteRMSWatchdog");
        }

        private static string VNCPass(bool enabled)
        {
            Program.Execute("config SIS URL=" + TestSupport.MakeSIS("vnc", "", Bin + "VNCSetup.EXE=1.0.0.0"));
            Program.Execute("config VNCEnabled=" + enabled);
            TestSupport.ForgetReports();
            return TestSupport.Pass("ExecuteVNCWatchdog");
        }

        [Fact]
        public void AnRsmPassOnACleanMachineInstallsTheCatalogsRsmAppliesTheDarmConfigOptionsAndARestartKeepsThem()
        {
            // The disabled pass first removes any RSM an earlier test installed, so the next pass
            // is a fresh install.
            RSMPass(false, Msi + "6.5.0.0");
            // Set before installing, and it lands in RSM's registry settings as the string "5599".
            Program.Execute("rsm RSM_TargetPort=5599");
            string printed = RSMPass(true, Msi + "6.5.0.0");
            Assert.Contains("RSM Installed OK.", printed);
            Assert.Contains("ServerProxy.ComponentStatusUpdate: RemoteSupportManager | RSM_InstallStatus=Installed | RSM_Version=6.5.0.0", printed);
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Remote Support Manager\Config"))
            {
                Assert.Equal("5599", settings.GetValue("Port"));
                Assert.Equal("1", settings.GetValue("ALLOWLOOPBACK"));
            }
            // A restart loads the settings afresh from Cache/RCConfig.xml.
            typeof(RCConfig).GetField("instance", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
            // RSMInitialInstall defaults to true. Reading false after the reload shows that the
            // install cleared it and that the change reached the file.
            Assert.False(RCConfig.Instance.RSMInitialInstall);
            Assert.Equal(5599, RCConfig.Instance.RSM_TargetPort);
        }

        [Fact]
        public void AnOlderInstalledRsmIsUpgraded()
        {
            Assert.Contains("RSM_Version=6.0.0.0", RSMPass(true, Msi + "6.0.0.0"));
            string printed = RSMPass(true, Msi + "6.5.0.0");
            Assert.Contains("RSM Upgraded OK.", printed);
            Assert.Contains("RSM_InstallStatus=Installed | RSM_Version=6.5.0.0", printed);
        }

        [Fact]
        public void RsmDisabledIsUninstalledAndReportedSo()
        {
            Assert.Contains("RSM_Version=6.5.0.0", RSMPass(true, Msi + "6.5.0.0"));
            string printed = RSMPass(false, Msi + "6.5.0.0");
            Assert.Contains("RSM Uninstalled OK.", printed);
            // The version is reported empty, so the report line ends right after RSM_Version=.
            Assert.Contains("RemoteSupportManager | RSM_InstallStatus=Uninstalled | RSM_Version=" + Environment.NewLine, printed);
        }

        [Fact]
        public void AnRsmZipCatalogReportsTheSystemRequirementFailureOnThisOS()
        {
            // RSM.ZIP in the test's base folder holds only text, and the catalog lists it as
            // version 12.0.0.122.
            string zip = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RSM.ZIP");
            File.WriteAllText(zip, "ELDETIA");
            RSMPass(false, Msi + "6.5.0.0");
            Assert.Contains("RSM_InstallStatus=InstallFailed | RSM_ErrorMessage=RSM Installation Failed. Computer does not meet system requirements", RSMPass(true, zip + "=12.0.0.122"));
        }

        [Fact]
        public void AVncPassInstallsConfiguresPortAndEncryptedPasswordAndReportsInstalled()
        {
            VNCPass(false);
            // Both VNC settings are sent while VNC is off; the enabled pass below installs VNC and
            // applies them.
            Program.Execute("vnc VNC_HostPort=5901");
            Program.Execute("vnc VNCPassword=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("secret")));
            string printed = VNCPass(true);
            Assert.Contains("VNC Installed OK.", printed);
            Assert.Contains("ServerProxy.ComponentStatusUpdate: VNC | VNC_InstallStatus=Installed | VNC_Version=1.0.0.0", printed);
            using (RegistryKey settings = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ORL\WinVNC3\Default"))
            using (DES des = DES.Create())
            {
                // The stored password is 8 bytes, encrypted with DES in ECB mode with no padding
                // under the key in VNCDES.bin. Decrypting gives the password padded with NULs to 8
                // bytes, so "secret" reads back followed by two NULs.
                des.Key = File.ReadAllBytes(TestSupport.Root + "/src/Properties/VNCDES.bin");
                des.Mode = CipherMode.ECB;
                des.Padding = PaddingMode.None;
                // PortNumber is stored as an int, unlike RSM's Port, which is a string.
                Assert.Equal(5901, settings.GetValue("PortNumber"));
                Assert.Equal("secret\0\0", Encoding.UTF8.GetString(des.CreateDecryptor().TransformFinalBlock((byte[])settings.GetValue("Password"), 0, 8)));
            }
        }

        [Fact]
        public void AVncConfigurationThatFailsIsAppliedOnTheNextPass()
        {
            VNCPass(true);
            Program.Execute("vnc VNC_HostPort=5902");
            // The VNC settings key can't be written while a file stands in its place.
            string key = Path.Combine(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") ?? "/etc/mono/registry", "LocalMachine/software/orl/winvnc3/default");
            // Mono keeps its registry as folders under MONO_REGISTRY_PATH (by default
            // /etc/mono/registry) with lower-case key names. The key is deleted here and a plain
            // file is written at its folder's path.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\ORL\WinVNC3\Default", false);
            File.WriteAllText(key, "");
            try
            {
                Assert.Contains("Error setting VNC Configuration.", VNCPass(true));
            }
            finally
            {
                // Removing the file in finally lets later tests use the key again.
                File.Delete(key);
            }
            // The port set before the failed pass is applied on this pass, so the failed
            // configuration was retried rather than counted as applied.
            Assert.Contains("VNC Configuration applied OK.", VNCPass(true));
            Assert.Equal(5902, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\ORL\WinVNC3\Default").GetValue("PortNumber"));
        }

        [Fact]
        public void VncDisabledUninstallsOnlyWhatTheAgentInstalled()
        {
            VNCPass(true);
            // A VNC the agent installed is removed when VNC is disabled, and the report carries an
            // empty version.
            Assert.Contains("VNC | VNC_InstallStatus=Uninstalled | VNC_Version=" + Environment.NewLine, VNCPass(false));
            // Installs VNC directly, outside the module, with the setup's silent switches.
            TestSupport.Run(Bin + "VNCSetup.EXE", "/VERYSILENT /NORESTART");
            // While disabled, the module leaves this VNC in place and reports only its version,
            // with no install status.
            Assert.Contains("ServerProxy.ComponentStatusUpdate: VNC | VNC_Version=1.0.0.0", VNCPass(false));
            // Enabled, the module takes over the VNC it finds; disabled again, it removes it.
            Assert.Contains("VNC already installed at version: 1.0.0.0", VNCPass(true));
            Assert.Contains("VNC | VNC_InstallStatus=Uninstalled | VNC_Version=" + Environment.NewLine, VNCPass(false));
        }
    }
}
