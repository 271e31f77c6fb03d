/*
 * Drives the RemoteControlMainentance module through Program.Execute command lines and checks what
 * it prints and what RCConfig.Instance then holds. The tests share TestSupport.Module and the
 * RCConfig singleton, so a setting made in one test remains for the next unless overwritten.
 * Output is checked by noting the length of TestSupport.Printed before acting and searching only
 * what follows it. Two tests reach the module's members by reflection: the queue merge handler and
 * SubmitNow.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using dradaria.agent.framework.util;
using Xunit;

namespace RemoteControl.Tests
{
    /// <summary>
    /// The maintenance core: start, config items from the server, the queue and the status reports.
    /// </summary>
    public class MaintenanceTests
    {
        [Fact]
        public void StartSavesTheConfigAndNowRunsAPassThatReportsBothTools()
        {
            // Pointing at a catalog that cannot be fetched makes both tools fail at download,
            // which gives a fixed report to wait for.
            Program.Execute("config SIS URL=" + TestSupport.MissingSIS);
            // Cleared so that the reports expected below are not held back as repeats of identical
            // reports from earlier tests.
            TestSupport.ForgetReports();
            int mark = TestSupport.Printed.Length;
            TestSupport.Module.Start();
            try
            {
                Program.Execute("now");
                string printed = TestSupport.WaitFor(mark, "ServerProxy.ComponentStatusUpdate: RemoteSupportManager | RSM_InstallStatus=InstallFailed", "ServerProxy.ComponentStatusUpdate: VNC | VNC_InstallStatus=InstallFailed");
                Assert.Contains("ServerProxy.ComponentStatusUpdate: VNC | VNC_InstallStatus=InstallFailed | VNC_ErrorMessage=Failed downloading", printed);
                // The file exists because the config command set a value on the loaded Instance,
                // and that set saved it.
                Assert.True(File.Exists(Path.Combine(Utility.GetCacheFolder(), "RCConfig.xml")));
            }
            finally
            {
                // Stopped in finally so the started module does not keep running into later tests.
                TestSupport.Module.Stop();
            }
        }

        [Fact]
        public void AMalformedLineIsReportedAndTheStartRunsTheNextLine()
        {
            int mark = TestSupport.Printed.Length;
            // Main reads these lines from standard input and "quit" ends it. The middle line shows
            // that a failed line does not stop the lines after it.
            Console.SetIn(new StringReader("disconnect seven\nset RSM_TargetPort=5533\nquit\n"));
            Program.Main(new string[0]);
            Assert.Contains("Line \"disconnect seven\" failed", TestSupport.Printed.Substring(mark));
            Assert.Equal(5533, RCConfig.Instance.RSM_TargetPort);
        }

        [Fact]
        public void PushedConfigItemsChangeTheSettingsOnlyForValidValues()
        {
            Assert.NotNull(TestSupport.Module); // made before the first line, as the start makes it
            Program.Execute("config VNCEnabled=true");
            // "maybe" is not a bool, so the true set above stays.
            Program.Execute("config VNCEnabled=maybe");
            Assert.True(RCConfig.Instance.VNCEnabled);
            // Once turns RSMAllowUpgrade on; Sometimes is not accepted and leaves it on.
            Program.Execute("config RemoteSupportManagerUpgradeStatus=Once");
            Assert.True(RCConfig.Instance.RSMAllowUpgrade);
            Program.Execute("config RemoteSupportManagerUpgradeStatus=Sometimes");
            Assert.True(RCConfig.Instance.RSMAllowUpgrade);
            // set writes the RCConfig property directly: here an int, and below a bool.
            Program.Execute("set RSM_TargetPort=5511");
            Assert.Equal(5511, RCConfig.Instance.RSM_TargetPort);
            Program.Execute("set VNCEnabled=false");
            Assert.False(RCConfig.Instance.VNCEnabled);
        }

        [Fact]
        public void RsmConfigTypeSkipsAValueThatDoesNotParseAndKeepsTheOthers()
        {
            Program.Execute("rsm RSM_WarningDuration=15");
            // abc does not parse as an int, so 15 stays.
            Program.Execute("rsm RSM_WarningDuration=abc");
            // The lower-case name still finds RSM_DisplayTrayIcon, so names are matched without
            // regard to case.
            Program.Execute("rsm rsm_displaytrayicon=True");
            // Everything after the = is kept, spaces included.
            Program.Execute("rsm RSM_WarningText=Someone is connecting");
            Assert.Equal(15, RCConfig.Instance.RSM_WarningDuration);
            Assert.True(RCConfig.Instance.RSM_DisplayTrayIcon);
            Assert.Equal("Someone is connecting", RCConfig.Instance.RSM_WarningText);
        }

        [Fact]
        public void VncConfigTypeDecodesTheBase64PasswordAndChangesTheChecksum()
        {
            int before;
            RCConfig.Instance.CheckNewVNCConfigAvailable(out before);
            // Marking the current VNC checksum as applied means CheckNewVNCConfigAvailable would
            // now return false.
            RCConfig.Instance.LastVNCConfigApplied = before;
            // The password travels as base64-encoded UTF-8. The non-ASCII ä checks that it is
            // decoded as UTF-8.
            Program.Execute("vnc VNCPassword=" + Convert.ToBase64String(Encoding.UTF8.GetBytes("pässwort")));
            Program.Execute("vnc VNC_HostPort=5901");
            Assert.Equal("pässwort", RCConfig.Instance.VNCPassword);
            Assert.Equal(5901, RCConfig.Instance.VNC_HostPort);
            int after;
            // VNCPassword and VNC_HostPort are both in the VNC checksum, so the two changes make
            // it differ from the applied value.
            Assert.True(RCConfig.Instance.CheckNewVNCConfigAvailable(out after));
            Assert.NotEqual(before, after);
        }

        [Fact]
        public void TheQueueFoldsDifferentToolsIntoOnePassForBoth()
        {
            // A separate queue of the module's own type, so the module's own queue is not touched.
            SimpleGenericEnumTTUD<RemoteControlMainentance.RCType> copy = new SimpleGenericEnumTTUD<RemoteControlMainentance.RCType>("test");
            // Binds the module's ttud_EnqueueMergeHandler by name, so items merge exactly as they
            // do in the module.
            copy.EnqueueMergeHandler += (SimpleGenericEnumTTUD<RemoteControlMainentance.RCType>.EnqueueMergeEventHandler)Delegate.CreateDelegate(
                typeof(SimpleGenericEnumTTUD<RemoteControlMainentance.RCType>.EnqueueMergeEventHandler), TestSupport.Module, "ttud_EnqueueMergeHandler");
            List<RemoteControlMainentance.RCType> done = new List<RemoteControlMainentance.RCType>();
            copy.ExecuteTask += done.Add;
            // All four items are queued before Start, so they merge before anything runs: VNC
            // twice, RSM and Both must come out as a single Both.
            copy.EnqueueMerge(RemoteControlMainentance.RCType.VNC);
            copy.EnqueueMerge(RemoteControlMainentance.RCType.VNC);
            copy.EnqueueMerge(RemoteControlMainentance.RCType.RSM);
            copy.EnqueueMerge(RemoteControlMainentance.RCType.Both);
            copy.Start();
            // Waits up to 10 seconds for the first task; exactly one task is expected.
            DateTime end = DateTime.Now.AddSeconds(10);
            while (done.Count == 0 && DateTime.Now < end)
            {
                System.Threading.Thread.Sleep(50);
            }
            copy.Stop();
            Assert.Equal(new[] { RemoteControlMainentance.RCType.Both }, done.ToArray());
        }

        [Fact]
        public void SubmitNowSendsOnAChangeOrWhenTheLastReportIsOver23HoursOld()
        {
            // SubmitNow takes the new status, the last sent status (which it updates) and the time
            // of the last report.
            MethodInfo submitNow = typeof(RemoteControlMainentance).GetMethod("SubmitNow", BindingFlags.Instance | BindingFlags.NonPublic);
            Dictionary<string, string> previous = new Dictionary<string, string>();
            Dictionary<string, string> status = new Dictionary<string, string> { { "VNC_InstallStatus", "Installed" } };
            Func<DateTime, bool> submit = delegate(DateTime last) { return (bool)submitNow.Invoke(TestSupport.Module, new object[] { status, previous, last }); };
            // With nothing sent before, any status is new, and afterwards previous holds the sent
            // values.
            Assert.True(submit(DateTime.Now));
            Assert.Equal("Installed", previous["VNC_InstallStatus"]);
            // The same status 22 hours later is held back; at 24 hours it is sent again.
            Assert.False(submit(DateTime.Now.AddHours(-22)));
            Assert.True(submit(DateTime.Now.AddHours(-24)));
            status["VNC_InstallStatus"] = "Uninstalled";
            // A changed value is sent at once, whatever the time.
            Assert.True(submit(DateTime.Now));
        }

        [Fact]
        public void ACatalogThatCannotBeFetchedIsReportedAsInstallFailedOnce()
        {
            Program.Execute("config SIS URL=" + TestSupport.MissingSIS);
            TestSupport.ForgetReports();
            string first = TestSupport.Pass("ExecuteVNCWatchdog");
            // The same failure again, with nothing changed and a recent report, sends no status
            // update.
            string second = TestSupport.Pass("ExecuteVNCWatchdog");
            Assert.Contains("ServerProxy.ComponentStatusUpdate: VNC | VNC_InstallStatus=InstallFailed", first);
            Assert.DoesNotContain("ServerProxy.ComponentStatusUpdate", second);
        }

        [Fact]
        public void ACatalogWithNoRangeForTheAgentVersionIsFetchedAgainThenReportedAsInstallFailed()
        {
            Program.Execute("config SIS URL=" + TestSupport.MakeSIS("norange", "RANGE_MIN=50.0.0.0 RANGE_MAX=60.0.0.0"));
            TestSupport.ForgetReports();
            string printed = TestSupport.Pass("ExecuteRMSWatchdog");
            // This text shows the catalog's meta file being fetched again before the failure is
            // reported.
            Assert.Contains("GenericFiles Meta file", printed);
            Assert.Contains("ServerProxy.ComponentStatusUpdate: RemoteSupportManager | RSM_InstallStatus=InstallFailed", printed);
        }
    }
}
