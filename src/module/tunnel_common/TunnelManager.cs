/*
 * Counts registered tunnels in one shared list. FirstTunnelConnect is raised when the list goes
 * from empty to one entry, and LastTunnelDisconnect when it goes back to empty. The list is
 * guarded by locking on itself. Both events are raised after the lock is released, so a handler
 * may call back into the manager.
 */
using System;
using System.Collections.Generic;

namespace dradaria.agent.module.tunnel_common
{
    /// <summary>
    /// Keeps the agent's open tunnels, and tells when the first opens and the last closes.
    /// </summary>
    public class TunnelManager
    {
        /// <summary>
        /// The tunnel that opened first or closed last.
        /// </summary>
        public class LastTunnelDisconnectArgs : EventArgs
        {
            /// <summary>
            /// Both events use this type, naming the tunnel whose call caused the event.
            /// </summary>
            public LastTunnelDisconnectArgs(ISSHTunnel tunnel)
            {
                Tunnel = tunnel;
            }

            public ISSHTunnel Tunnel { get; private set; }
        }

        public event EventHandler<LastTunnelDisconnectArgs> FirstTunnelConnect;

        public event EventHandler<LastTunnelDisconnectArgs> LastTunnelDisconnect;

        private static readonly TunnelManager instance = new TunnelManager();
        private readonly List<ISSHTunnel> tunnels = new List<ISSHTunnel>();

        private TunnelManager()
        {
        }

        public static TunnelManager Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// True while any tunnel is registered.
        /// </summary>
        public bool ConnectionsInProgress
        {
            get
            {
                lock (tunnels)
                {
                    return tunnels.Count > 0;
                }
            }
        }

        public void Register(ISSHTunnel tunnel)
        {
            bool first;
            lock (tunnels)
            {
                // The same tunnel may be added twice; each Register then needs its own UnRegister
                // before the list is empty.
                tunnels.Add(tunnel);
                first = tunnels.Count == 1;
            }
            EventHandler<LastTunnelDisconnectArgs> handler = FirstTunnelConnect;
            if (first && handler != null)
            {
                handler(this, new LastTunnelDisconnectArgs(tunnel));
            }
        }

        public void UnRegister(ISSHTunnel tunnel)
        {
            bool last;
            lock (tunnels)
            {
                // Remove drops one matching entry. An unknown tunnel makes Remove return false, so
                // it never raises LastTunnelDisconnect.
                last = tunnels.Remove(tunnel) && tunnels.Count == 0;
            }
            EventHandler<LastTunnelDisconnectArgs> handler = LastTunnelDisconnect;
            if (last && handler != null)
            {
                handler(this, new LastTunnelDisconnectArgs(tunnel));
            }
        }
    }
}
