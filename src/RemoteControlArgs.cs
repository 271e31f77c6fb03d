/*
 * Mutable holder pairing a remote control type with a port number, both set through plain
 * properties.
 */
namespace RemoteControl
{
    public class RemoteControlArgs
    {
        private RemoteControlType remoteControlType;

        public RemoteControlType RemoteControlType
        {
            get { return remoteControlType; }
            set { remoteControlType = value; }
        }

        private int port;

        public int Port
        {
            get { return port; }
            set { port = value; }
        }

        /// <summary>
        /// Leaves Port at 0 and the type at its default value; the setters do no range checks.
        /// </summary>
        public RemoteControlArgs()
        {
        }

    }
}
