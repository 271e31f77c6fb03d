/*
 * Opens SSH tunnels through Program.Execute commands and checks the output, the traffic through
 * them, the tunnel count and the passes a disconnect queues. The tunnel command takes an id, a
 * type, the target host and port, and a key path. Server then supplies the sshd host, port and
 * user, and an optional password may follow. Each test runs start-sshd.sh first. Each test that
 * opens a tunnel also disconnects it or kills the process it started.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace RemoteControl.Tests
{
    /// <summary>
    /// SSH tunnels through the local sshd of stubs/sshd/start-sshd.sh: the server forwards its
    /// loopback port to the same port on 127.0.0.2.
    /// </summary>
    public class TunnelTests
    {
        /// <summary>
        /// The key folder given to the tunnel commands, under the sshd script's /tmp/rc-sshd
        /// folder.
        /// </summary>
        private const string Keys = "/tmp/rc-sshd/keys";
        private const string Server = " 127.0.0.1 2222 rctunnel";

        public TunnelTests()
        {
            // Runs before every test, since xUnit builds a new instance of the class for each
            // test.
            TestSupport.Run("bash", TestSupport.Root + "/stubs/sshd/start-sshd.sh");
        }

        [Fact]
        public void BytesPassBothWaysThroughATunnel()
        {
            int port = Echo();
            int mark = TestSupport.Printed.Length;
            // The tunnel listens on the loopback port and forwards to the echo service at the same
            // port number on 127.0.0.2.
            Program.Execute("tunnel 41 VNCPort 127.0.0.2 " + port + " " + Keys + Server);
            try
            {
                Assert.Contains("Tunnel 41: Success", TestSupport.Printed.Substring(mark));
                AssertEcho(port);
            }
            finally
            {
                // Disconnected in finally so that a failed assert does not leave the tunnel or its
                // port open.
                Program.Execute("disconnect 41");
            }
        }

        [Fact]
        public void ARefusedKeyWithAGoodPasswordConnectsByPassword()
        {
            int mark = TestSupport.Printed.Length;
            // The key at /tmp/rc-sshd/refused is not accepted, and the trailing rctunnel is the
            // password tried next. A free port is enough because nothing is sent through this
            // tunnel.
            Program.Execute("tunnel 42 RDP 127.0.0.2 " + FreePort() + " /tmp/rc-sshd/refused" + Server + " rctunnel");
            Program.Execute("disconnect 42");
            string printed = TestSupport.Printed.Substring(mark);
            Assert.Contains("Succesfully connected using password.", printed);
            Assert.Contains("Tunnel 42: Success", printed);
        }

        [Fact]
        public void DisconnectRemovesTheTunnelAndQueuesAPassForItsTool()
        {
            int mark = TestSupport.Printed.Length;
            // Started so that the pass a disconnect queues has a running module to execute it.
            TestSupport.Module.Start();
            try
            {
                Program.Execute("config SIS URL=" + TestSupport.MissingSIS);
                // The start-up pass runs to its end first, so the pass seen after the disconnect
                // comes only from the disconnect.
                Program.Execute("now");
                TestSupport.WaitFor(mark, "DoWork - end");
                Program.Execute("tunnel 43 VNCPort 127.0.0.2 " + FreePort() + " " + Keys + Server);
                // The open tunnel is counted.
                Assert.True(SSHTunnelManager.Instance.ConnectionsInProgress);
                mark = TestSupport.Printed.Length;
                Program.Execute("disconnect 43");
                Assert.False(SSHTunnelManager.Instance.ConnectionsInProgress);
                // Waits for the pass to begin and end. A VNCPort tunnel queues only the VNC tool,
                // so no RSM pass may appear.
                string printed = TestSupport.WaitFor(mark, "ExecuteVNCWatchdog - begin", "DoWork - end");
                Assert.Contains("ExecuteVNCWatchdog - begin", printed);
                Assert.DoesNotContain("ExecuteRMSWatchdog - begin", printed);
            }
            finally
            {
                // Stopped in finally so the module does not keep running into other tests.
                TestSupport.Module.Stop();
            }
        }

        [Fact]
        public void DisconnectingAnUnknownIdIsHarmless()
        {
            int mark = TestSupport.Printed.Length;
            // No tunnel 999 was opened, so the command only prints that none exists.
            Program.Execute("disconnect 999");
            Assert.Contains("No tunnel exists for RemoteExecutionTaskID 999", TestSupport.Printed.Substring(mark));
        }

        [Fact]
        public void TheSeparateProcessTunnelConnects()
        {
            int port = Echo();
            int mark = TestSupport.Printed.Length;
            // tunnel-process runs the tunnel in a separate LaunchPelveRo process instead of inside
            // this one.
            Program.Execute("tunnel-process 45 VNCPort 127.0.0.2 " + port + " " + Keys + Server);
            try
            {
                Assert.Contains("Tunnel 45: Success", TestSupport.Printed.Substring(mark));
                AssertEcho(port);
            }
            finally
            {
                // The child started here: LaunchPelveRo run by this process.
                string self = Process.GetCurrentProcess().Id.ToString();
                // The fourth field of each /proc/<pid>/stat is the parent's process id, which is
                // compared with this process's id.
                foreach (string folder in Directory.GetDirectories("/proc"))
                {
                    // A process that ends while it is being read leaves its /proc files
                    // unreadable. That IOException is ignored and the search goes on.
                    try
                    {
                        if (File.ReadAllText(folder + "/cmdline").Contains("LaunchPelveRo") && File.ReadAllText(folder + "/stat").Split(' ')[3] == self)
                        {
                            Process.GetProcessById(int.Parse(Path.GetFileName(folder))).Kill();
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        [Fact]
        public void ASeparateTunnelProcessThatWritesMuchOnBothStreamsIsNotBlocked()
        {
            // A tunnel process that writes more than a pipe holds to stderr before it connects,
            // and to stdout after, then leaves a file behind.
            string folder = Path.Combine(Path.GetTempPath(), "rc-chatty");
            // An old drained file is deleted, so only this run can create it; deleting a file that
            // is not there does not throw.
            Directory.CreateDirectory(folder);
            File.Delete(Path.Combine(folder, "drained"));
            // A shell script under the .exe name. It writes 200000 bytes to stderr, prints Tunnel
            // Connected, writes 200000 more bytes to stdout, and only then creates drained next to
            // its first argument.
            File.WriteAllText(Path.Combine(folder, "LaunchPelveRo.exe"), "#!/bin/sh\nhead -c 200000 /dev/zero >&2\necho Tunnel Connected\nhead -c 200000 /dev/zero\ntouch \"$(dirname \"$1\")/drained\"\n");
            TestSupport.Run("chmod", "+x " + Path.Combine(folder, "LaunchPelveRo.exe"));
            string path = Environment.GetEnvironmentVariable("PATH");
            // Put first on PATH so this script is found before any other LaunchPelveRo.exe.
            Environment.SetEnvironmentVariable("PATH", folder + Path.PathSeparator + path);
            try
            {
                int mark = TestSupport.Printed.Length;
                // Target port 1 is never contacted, and folder takes the place of the key path.
                // The command runs on a task with a 30-second limit, so a blocked pipe fails the
                // test instead of hanging it.
                Task connect = Task.Run(() => Program.Execute("tunnel-process 46 VNCPort 127.0.0.2 1 " + folder + Server));
                Assert.True(connect.Wait(30000));
                Assert.Contains("Tunnel 46: Success", TestSupport.Printed.Substring(mark));
                DateTime end = DateTime.Now.AddSeconds(10);
                // drained appears only after the script has written all of its stdout, which
                // happens only if that output is being read.
                while (!File.Exists(Path.Combine(folder, "drained")) && DateTime.Now < end)
                {
                    Thread.Sleep(100);
                }
                Assert.True(File.Exists(Path.Combine(folder, "drained")));
            }
            finally
            {
                // PATH is restored even on failure, so other tests do not find this script.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }

        private static int FreePort()
        {
            // Port 0 lets the system choose a free loopback port. Its number is read and the
            // listener stopped, leaving the port for the caller.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Starts a one-client echo service on 127.0.0.2 at a port free on 127.0.0.1, the target.
        /// </summary>
        private static int Echo()
        {
            int port = FreePort();
            TcpListener target = new TcpListener(IPAddress.Parse("127.0.0.2"), port);
            target.Start();
            new Thread(delegate()
            {
                using (TcpClient client = target.AcceptTcpClient())
                {
                    // Sends back whatever the client writes until the client closes, then stops
                    // listening, so each call serves one client.
                    client.GetStream().CopyTo(client.GetStream());
                }
                target.Stop();
            }) { IsBackground = true }.Start();
            return port;
        }

        private static void AssertEcho(int port)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                // A 10-second read timeout makes a dead tunnel fail the test instead of hanging
                // it.
                client.ReceiveTimeout = 10000;
                StreamWriter writer = new StreamWriter(client.GetStream());
                writer.WriteLine("through the tunnel");
                // Flush sends the buffered line before the reply is read.
                writer.Flush();
                Assert.Equal("through the tunnel", new StreamReader(client.GetStream()).ReadLine());
            }
        }
    }
}
