using System;
using RemoteControl;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>
    /// How a tunnel authenticates to the SSH server.
    /// </summary>
    public enum AuthenticationMode
    {
        Key,
        Password
    }

    /// <summary>
    /// The outcome of a tunnel's Connect.
    /// </summary>
    public enum TunnelConnectionResult
    {
        Success,
        AuthenticationFailure,
        ConnectionFailure,
        UnknownFailure
    }

    /// <summary>
    /// Names a tunnel: the remote-control task it serves and the tool it reaches.
    /// </summary>
    public class TunnelID
    {
        public TunnelID(int remoteControlTaskID, RemoteControlType applicationType)
        {
            RemoteControlTaskID = remoteControlTaskID;
            ApplicationType = applicationType;
        }

        public int RemoteControlTaskID { get; private set; }
        public RemoteControlType ApplicationType { get; private set; }
    }

    /// <summary>
    /// An SSH tunnel that the tunnel manager keeps track of.
    /// </summary>
    public interface ISSHTunnel
    {
        TunnelID TunnelID { get; }

        void Disconnect();
    }

    public delegate void TunnelDisconnectedEventHandler(ISSHTunnel tunnel);

    /// <summary>
    /// What a tunnel needs: the SSH server and account, and the target that the server's port
    /// TargetPort is forwarded to.
    /// </summary>
    public class SSHTunnelInfo
    {
        public string TargetHost { get; set; }
        public int TargetPort { get; set; }
        public string PrivateKeyDirectory { get; set; }
        public string ServerHost { get; set; }
        public int ServerPort { get; set; }
        public string SSHUsername { get; set; }
        public string SSHPassword { get; set; }
    }

    /// <summary>
    /// A tunnel that could not be made.
    /// </summary>
    public class SSHConnectException : Exception
    {
        public SSHConnectException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
