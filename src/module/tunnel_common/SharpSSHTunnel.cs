using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using dradaria.agent.framework;
using log4net;
using RemoteControl;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>
    /// An SSH tunnel over SSH.NET: a session to ServerHost:ServerPort as SSHUsername with a remote
    /// forward from the server's loopback port TargetPort to TargetHost:TargetPort. By key it uses
    /// the file id_rsa in PrivateKeyDirectory; by password, SSHPassword. A failed Connect leaves no
    /// session, so the same object may try again. TunnelDisconnected is raised once, when a
    /// connected tunnel is disconnected or its session drops (an error or a failed keep-alive).
    /// </summary>
    public class SharpSSHTunnel : ISSHTunnel
    {
        /// <summary>
        /// The private key's file name in PrivateKeyDirectory.
        /// </summary>
        public const string PRIVATE_KEY_FILENAME = "id_rsa";

        public event TunnelDisconnectedEventHandler TunnelDisconnected;

        private readonly AgentLog logger = new AgentLog(LogManager.GetLogger(typeof(SharpSSHTunnel)));
        private readonly SSHTunnelInfo info;
        private SshClient client;
        private int connected;

        public SharpSSHTunnel(int remoteControlTaskID, RemoteControlType remoteControlType, SSHTunnelInfo info)
        {
            TunnelID = new TunnelID(remoteControlTaskID, remoteControlType);
            this.info = info;
        }

        public TunnelID TunnelID { get; private set; }

        public TunnelConnectionResult Connect(AuthenticationMode mode)
        {
            if (logger.IsInfoEnabled) { logger.Info("Connect - begin"); }
            try
            {
                AuthenticationMethod method;
                if (mode == AuthenticationMode.Key)
                {
                    method = new PrivateKeyAuthenticationMethod(info.SSHUsername, new PrivateKeyFile(Path.Combine(info.PrivateKeyDirectory, PRIVATE_KEY_FILENAME)));
                }
                else
                {
                    method = new PasswordAuthenticationMethod(info.SSHUsername, info.SSHPassword);
                }
                client = new SshClient(new ConnectionInfo(info.ServerHost, info.ServerPort, info.SSHUsername, method));
                client.KeepAliveInterval = TimeSpan.FromSeconds(30);
                client.ErrorOccurred += OnErrorOccurred;
                client.Connect();
                ForwardedPortRemote port = new ForwardedPortRemote(IPAddress.Loopback.ToString(), (uint)info.TargetPort, info.TargetHost, (uint)info.TargetPort);
                client.AddForwardedPort(port);
                port.Start();
                connected = 1;
                return TunnelConnectionResult.Success;
            }
            catch (Exception ex)
            {
                if (logger.IsWarnEnabled) { logger.WarnFormat("Connect by {0} failed: {1}", mode, ex.Message); }
                Close();
                if (ex is SshAuthenticationException)
                {
                    return TunnelConnectionResult.AuthenticationFailure;
                }
                if (ex is SocketException || ex is SshConnectionException || ex is SshOperationTimeoutException)
                {
                    return TunnelConnectionResult.ConnectionFailure;
                }
                return TunnelConnectionResult.UnknownFailure;
            }
            finally
            {
                if (logger.IsInfoEnabled) { logger.Info("Connect - end"); }
            }
        }

        public void Disconnect()
        {
            if (logger.IsInfoEnabled) { logger.Info("Disconnect - begin"); }
            Close();
            TunnelDisconnectedEventHandler handler = TunnelDisconnected;
            if (Interlocked.Exchange(ref connected, 0) == 1 && handler != null)
            {
                handler(this);
            }
            if (logger.IsInfoEnabled) { logger.Info("Disconnect - end"); }
        }

        /// <summary>
        /// The session dropped: disconnects on another thread, as SSH.NET raises this on its own
        /// listener thread, which closing the session waits for. An error of an earlier, failed
        /// session is only logged.
        /// </summary>
        private void OnErrorOccurred(object sender, ExceptionEventArgs e)
        {
            if (logger.IsWarnEnabled) { logger.Warn("SSH session error.", e.Exception); }
            ThreadPool.QueueUserWorkItem(delegate
            {
                if (sender == client)
                {
                    Disconnect();
                }
            });
        }

        private void Close()
        {
            SshClient old = Interlocked.Exchange(ref client, null);
            try
            {
                if (old != null)
                {
                    old.Dispose();
                }
            }
            catch (Exception ex)
            {
                // A dropped session throws while its forward is stopped.
                if (logger.IsWarnEnabled) { logger.Warn("Closing the SSH session failed.", ex); }
            }
        }
    }
}
