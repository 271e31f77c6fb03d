/*
 * Runs DotNet4Install.Install against a setup program from stubs/bin and checks its exit codes and
 * the .NET 4 Full registry key. A good run gives 0 and writes the key, and a second run gives 999.
 * A missing file gives -4 and a file that cannot start gives -3.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Win32;
using RemoteControl.ELDETIA;
using Xunit;

namespace RemoteControl.Tests
{
    /// <summary>
    /// The .NET 4 install against the setup's stand-in.
    /// </summary>
    public class DotNet4InstallTests
    {
        private const string FULL = @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full";

        public DotNet4InstallTests()
        {
            // The false argument makes deleting a missing key a no-op, so each test begins with no
            // Full key.
            Registry.LocalMachine.DeleteSubKeyTree(FULL, false);
        }

        [Fact]
        public void InstallRunsTheSetupAndWaitsForItThenASecondInstallFindsItInstalled()
        {
            // The setup program's path is passed as a file URI.
            string setup = new Uri(Path.Combine(TestSupport.Root, "stubs", "bin", "dotNetFx40_Full_setup.exe")).AbsoluteUri;
            Net4InstallerProcessReturnInfo first = new DotNet4Install(setup, true).Install();
            Assert.Equal(0, first.ExitCode);
            Assert.True(first.Completed);
            Assert.Equal(1, Registry.LocalMachine.OpenSubKey(FULL).GetValue("Install"));
            Assert.Equal(999, new DotNet4Install(setup, true).Install().ExitCode);
        }

        [Fact]
        public void AnInstallerThatCannotBeFetchedGivesMinus4AndStartsNothing()
        {
            string missing = new Uri(Path.Combine(Path.GetTempPath(), "no-such-setup.exe")).AbsoluteUri;
            Assert.Equal(-4, new DotNet4Install(missing, true).Install().ExitCode);
            Assert.Null(Registry.LocalMachine.OpenSubKey(FULL));
        }

        [Fact]
        public void AnInstallerThatCannotStartGivesMinus3WithoutWaitingForIt()
        {
            string notASetup = Path.Combine(Path.GetTempPath(), "not-a-setup.exe");
            File.WriteAllText(notASetup, "not a setup");
            // Run on a task with a 30-second limit, so an Install that waits on a process that
            // never started fails the test instead of hanging it.
            Task<Net4InstallerProcessReturnInfo> install = Task.Run(() => new DotNet4Install(new Uri(notASetup).AbsoluteUri, true).Install());
            Assert.True(install.Wait(30000));
            Assert.Equal(-3, install.Result.ExitCode);
        }
    }
}
