/*
 * Keeps one shared manager that opens SSH tunnels for remote control tasks and tracks the
 * in-process ones by task ID. Connect either writes the tunnel parameters to TunnelArgs.txt and
 * launches LaunchPelveRo.exe, retrying with growing pauses until it prints "Tunnel Connected", or
 * builds a SharpSSHTunnel in process and tries key, then password, authentication. A successful
 * in-process tunnel is registered both in the tunnels dictionary and with TunnelManager.Instance,
 * and its TunnelDisconnected event removes it from both. Access to the dictionary goes through
 * tunnelsLock; tunnels run in the separate process are not recorded there.
 */
using System;
using dradaria.agent.framework;
using System.Collections.Generic;
using dradaria.agent.module.tunnel_common;
using System.Diagnostics;
using System.Threading;
using System.IO;
using System.Windows.Forms;

namespace RemoteControl
{
    /// <summary>
    /// Singleton that is used to create, manage and destroy SSH tunnels.
    /// </summary>
    public class SSHTunnelManager
    {
        /// <summary>
        /// No directory is given, so the executable is located by the normal process-start search.
        /// </summary>
        private const string LAUNCH_TUNNEL_APPLICATION_FILENAME = "LaunchPelveRo.exe";

        private AgentLog logger = new AgentLog(log4net.LogManager.GetLogger(typeof(SSHTunnelManager)));

        /// <summary>
        /// Created once when the type is initialised; the private constructor leaves this as the
        /// only instance.
        /// </summary>
        private static readonly SSHTunnelManager instance = new SSHTunnelManager();

        private Object tunnelsLock = new Object();
        /// <summary>
        /// Keyed by RemoteControlTaskID. Dictionary.Add throws on a duplicate key, so a second
        /// successful in-process Connect for a task still held here throws, and the three-argument
        /// Connect reports it as SSHConnectException.
        /// </summary>
        private Dictionary<int, ISSHTunnel> tunnels = new Dictionary<int, ISSHTunnel>();

        /// <summary>
        /// Private constructor so that only the singleton instance exists.
        /// </summary>
        private SSHTunnelManager()
        {
        }

        /// <summary>
        /// Gets the instance of this singleton.
        /// </summary>
        public static SSHTunnelManager Instance
        {
            get
            {
                return instance;
            }
        }



        /// <summary>
        /// Launches the tunnel process and returns false if it fails to launch or to connect to the C2S.
        /// </summary>
        /// <param name="fullArgumentsFilePath"></param>
        /// <returns></returns>
        private bool LaunchConnectionProcess(string fullArgumentsFilePath)
        {
            try
            {
                if (logger.IsInfoEnabled) logger.Info("LaunchConnectionProcess - begin");

                bool processIsRunning = false;
                // Ends every process named LaunchPelveRo, whoever started it, and ignores kill
                // failures, so a launcher from an earlier attempt is not left running beside the
                // new one.
                Process[] procs = Process.GetProcessesByName("LaunchPelveRo");
                foreach (Process p in procs)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch
                    { }
                    p.Dispose();
                }

                ProcessStartInfo procInfo = new ProcessStartInfo();
                // Quoted so a path containing spaces arrives as one argument.
                procInfo.Arguments = String.Format("\"{0}\"", fullArgumentsFilePath);
                procInfo.FileName = LAUNCH_TUNNEL_APPLICATION_FILENAME;
                procInfo.UseShellExecute = false;
                // stdout is read below for the connection marker; stderr is redirected so it can
                // be drained in the background.
                procInfo.RedirectStandardOutput = true;
                procInfo.RedirectStandardError = true;
                procInfo.CreateNoWindow = true;

                Process proc = new Process();
                proc.StartInfo = procInfo;

                bool success = proc.Start();
                if (success == false)
                {
                    return false;
                }
                // stderr is drained in the background, so that the process never blocks on it.
                proc.BeginErrorReadLine();

                String line;
                // Reads stdout until a line containing "Tunnel Connected" appears. If the process
                // ends without printing it, ReadLine returns null and the launch counts as failed.
                // Once the marker is found, the rest of stdout is drained in the background.
                while ((line = proc.StandardOutput.ReadLine()) != null)
                {
                    if (line.Contains("Tunnel Connected"))
                    {
                        processIsRunning = true;
                        proc.StandardOutput.BaseStream.CopyToAsync(Stream.Null);
                        break;
                    }
                }
                // On success proc is left undisposed, because the background copy of stdout still
                // reads from it.
                if (!processIsRunning)
                {
                    proc.Dispose();
                }


                return processIsRunning;
            }
            catch (Exception ex)
            {
                // Launch exceptions, such as a missing executable, also return false, so Connect
                // retries them like any other failure.
                if (logger.IsWarnEnabled) logger.Warn(String.Format("Exception caught trying to launch the {0} process.", LAUNCH_TUNNEL_APPLICATION_FILENAME), ex);
                return false;
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("LaunchConnectionProcess - end");
            }
        }

        /// <summary>
        /// Maps attempts 0 to 4 to 1000 ms and 5 to 9 to 5000 ms; anything else, including negative
        /// values, gets 10000 ms. Connect passes only 0 to 9, so it never gets the 10-second pause.
        /// </summary>
        private int GetConnectionRetryIntervalMilliseconds(int connectionAttempt)
        {
            // Retry frequently at first to keep it fast for the common failure case.
            if (0 <= connectionAttempt && connectionAttempt < 5)
            {
                return 1000; // 1 second
            }

            // Retry less frequently after.
            if (5 <= connectionAttempt && connectionAttempt < 10)
            {
                return 5000; // 5 seconds
            }

            // Retry even less frequently after.
            return 10000; // 10 seconds
        }

        /// <summary>
        /// Creates and connects to a SSH tunnel. 
        /// </summary>
        /// <param name="tunnelInfo">The information required for building the tunnel.</param>
        public TunnelConnectionResult Connect(int remoteControlTaskID, RemoteControlType remoteControlType, SSHTunnelInfo tunnelInfo)
        {
            // Always takes the in-process path, and wraps any exception, including a duplicate
            // task ID in AddTunnel, in SSHConnectException.
            try
            {
                return this.Connect(remoteControlTaskID, remoteControlType, tunnelInfo, false /* useNewProcess */);
            }
            catch (Exception ex)
            {
                throw new SSHConnectException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Creates and connects to a SSH tunnel
        /// </summary>
        /// <param name="tunnelInfo">The information required for building the tunnel.</param>
        public TunnelConnectionResult Connect(int remoteControlTaskID, RemoteControlType remoteControlType, SSHTunnelInfo tunnelInfo, bool useNewProcess)
        {
            if (logger.IsInfoEnabled) logger.Info("Connect - begin");

            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.TargetHost = {0}", tunnelInfo.TargetHost);
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.TargetPort = {0}", tunnelInfo.TargetPort);
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.PrivateKeyDirectory = {0}", tunnelInfo.PrivateKeyDirectory);
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.ServerHost = {0}", tunnelInfo.ServerHost);
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.ServerPort = {0}", tunnelInfo.ServerPort);
            // Logs the password only as asterisks of the same length, for example an 8-character
            // password as "********".
            if (logger.IsDebugEnabled && !String.IsNullOrEmpty(tunnelInfo.SSHPassword))
            {
                int length = tunnelInfo.SSHPassword.Length;
                string password = new string('*', length);
                logger.DebugFormat("tunnelInfo.SSHPassword = {0}", password);
            }
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.SSHUsername = {0}", tunnelInfo.SSHUsername);
            if (logger.IsDebugEnabled) logger.DebugFormat("tunnelInfo.TaskID = {0}", remoteControlTaskID);

            try
            {
                if (useNewProcess)
                {
                    // The file sits in PrivateKeyDirectory and the launcher receives only its
                    // path. The trailing numbers are the line positions, so reordering these
                    // writes moves values to other lines. SSHPassword is not among the written
                    // values.
                    string argsPath = Path.Combine(tunnelInfo.PrivateKeyDirectory, "TunnelArgs.txt");
                    using (StreamWriter tunnelArgsWriter = new StreamWriter(argsPath))
                    {
                        tunnelArgsWriter.WriteLine(tunnelInfo.TargetHost);          // 0
                        tunnelArgsWriter.WriteLine(tunnelInfo.TargetPort);          // 1
                        tunnelArgsWriter.WriteLine(tunnelInfo.PrivateKeyDirectory); // 2
                        tunnelArgsWriter.WriteLine(tunnelInfo.ServerPort);          // 3
                        tunnelArgsWriter.WriteLine(tunnelInfo.ServerHost);          // 4
                        tunnelArgsWriter.WriteLine(tunnelInfo.SSHUsername);         // 5
                        tunnelArgsWriter.WriteLine(remoteControlTaskID);            // 6
                        tunnelArgsWriter.Flush();
                        tunnelArgsWriter.Close();
                    }

                    bool success = false;

                    int connectionAttempt = 0;
                    // Ten launches at most, with connectionAttempt 0 to 9, each followed by a
                    // pause on failure: five of 1 s and then five of 5 s, so up to 30 s of
                    // sleeping in total.
                    do
                    {
                        success = LaunchConnectionProcess(argsPath);
                        if (success == false)
                        {
                            Thread.Sleep(GetConnectionRetryIntervalMilliseconds(connectionAttempt));
                            connectionAttempt++;
                        }
                    }
                    while (success == false && connectionAttempt <= 9);

                    // These tunnels are never added to tunnels, so Disconnect and
                    // ConnectionsInProgress do not see them.
                    if (success)
                    {
                        return TunnelConnectionResult.Success;
                    }
                    else
                    {
                        return TunnelConnectionResult.UnknownFailure;
                    }
                }
                else
                {
                    SharpSSHTunnel tunnel = new SharpSSHTunnel(remoteControlTaskID, remoteControlType, tunnelInfo);
                    tunnel.TunnelDisconnected += new TunnelDisconnectedEventHandler(this.OnTunnelDisconnected);

                    if (logger.IsWarnEnabled) logger.Warn("Attempting to connect using key...");

                    TunnelConnectionResult result = tunnel.Connect(AuthenticationMode.Key);
                    if (result == TunnelConnectionResult.Success)
                    {
                        if (logger.IsInfoEnabled) logger.Info("Succesfully connected using key.");

                        // AddTunnel takes tunnelsLock again; that is allowed because Monitor locks
                        // are reentrant for the same thread.
                        lock (tunnelsLock)
                        {
                            this.AddTunnel(tunnel);
                        }

                        return result;
                    }
                    else
                    {
                        if (logger.IsWarnEnabled) logger.WarnFormat("SSH tunnel connection failure - {0}.", result.ToString());
                    }

                    // The password attempt reuses the same tunnel object after a one-second pause
                    // and happens only when a password is set; otherwise the key attempt's failure
                    // is returned.
                    if (!String.IsNullOrEmpty(tunnelInfo.SSHPassword))
                    {
                        Thread.Sleep(1000);

                        if (logger.IsWarnEnabled) logger.Warn("Attempting to connect using password...");

                        result = tunnel.Connect(AuthenticationMode.Password);
                        if (result == TunnelConnectionResult.Success)
                        {
                            if (logger.IsInfoEnabled) logger.Info("Succesfully connected using password.");

                            lock (tunnelsLock)
                            {
                                this.AddTunnel(tunnel);
                            }
                        }
                        else
                        {
                            if (logger.IsWarnEnabled) logger.WarnFormat("SSH tunnel connection failure - {0}.", result.ToString());
                        }
                    }

                    return result; // return the result of the key connection, or if applicaple, the password one too.
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("Connect - end");
            }
        }

        /// <summary>
        /// Disconnects an SSH tunnel instance.
        /// </summary>
        public void Disconnect(int remoteExecutionTaskID)
        {
            // The indexer throws KeyNotFoundException for an unknown task ID, and that case is
            // handled as normal. The entry is not removed here; removal happens when the tunnel
            // raises TunnelDisconnected and RemoveTunnel runs, which takes tunnelsLock again on
            // its own thread.
            try
            {
                if (logger.IsWarnEnabled) logger.Warn("Disconnect - begin");

                ISSHTunnel tunnel;
                lock (tunnelsLock)
                {
                    tunnel = tunnels[remoteExecutionTaskID];
                    if (tunnel != null)
                    {
                        tunnel.Disconnect();
                    }
                }
            }
            catch (KeyNotFoundException)
            {
                //May happen if all systems not ready yet when the script is sent to the RSM
                if (logger.IsInfoEnabled) logger.InfoFormat("No tunnel exists for RemoteExecutionTaskID {0} (this is normal).", remoteExecutionTaskID);
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled) logger.Warn(String.Format("Exception caught in Disconnect for RemoteExecutionTaskID {0}.", remoteExecutionTaskID), ex);
            }
            finally
            {
                if (logger.IsWarnEnabled) logger.Warn("Disconnect - end");
            }
        }

        private void OnTunnelDisconnected(ISSHTunnel tunnel)
        {
            if (logger.IsInfoEnabled) logger.Info("OnTunnelDisconnected - begin");
            try
            {
                // Attached in Connect to every SharpSSHTunnel before it connects, this is the only
                // path that removes tunnels from the dictionary.
                this.RemoveTunnel(tunnel);
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("OnTunnelDisconnected - end");
            }
        }

        /// <summary>
        /// Unregisters from TunnelManager and removes the entry under one lock. Dictionary.Remove
        /// returns false for a missing key instead of throwing, so an extra disconnect event does
        /// not throw here.
        /// </summary>
        private void RemoveTunnel(ISSHTunnel tunnel)
        {
            if (logger.IsInfoEnabled) logger.Info("RemoveTunnel - begin");
            try
            {
                lock (tunnelsLock)
                {
                    TunnelManager.Instance.UnRegister(tunnel);
                    tunnels.Remove(tunnel.TunnelID.RemoteControlTaskID);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("RemoveTunnel - end");
            }
        }

        /// <summary>
        /// Registers with TunnelManager first, then adds to the dictionary. Callers already hold
        /// tunnelsLock, which the reentrant lock allows.
        /// </summary>
        private void AddTunnel(ISSHTunnel tunnel)
        {
            if (logger.IsInfoEnabled) logger.Info("AddTunnel - begin");
            try
            {
                lock (tunnelsLock)
                {
                    TunnelManager.Instance.Register(tunnel);
                    tunnels.Add(tunnel.TunnelID.RemoteControlTaskID, tunnel);
                }
            }
            finally
            {
                if (logger.IsInfoEnabled) logger.Info("AddTunnel - end");
            }
        }

        /// <summary>
        /// Returns whether there are any connections being established (or that have been recently successfully established).
        /// </summary>
        public bool ConnectionsInProgress
        {
            // True while any in-process tunnel is still held, that is, from a successful Connect
            // until its TunnelDisconnected event.
            get
            {
                bool connectionsInprogress;
                lock (tunnelsLock)
                {
                    connectionsInprogress = (tunnels.Count > 0);
                }
                return connectionsInprogress;
            }
        }
    }
}
