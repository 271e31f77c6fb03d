using System;
using System.Collections.Generic;

namespace RemoteControl
{
    /// <summary>
    /// Installs, configures and checks RSM.
    /// </summary>
    public class RSMInterface
    {
        public enum RSMService
        {
            Main,
            Maintenance
        }

        public RSMInterface(string rsmPath, string darmConfigPath)
        {
        }

        public static RSMInterface InstanceUsingCacheDirectory
        {
            get { throw new NotImplementedException(); }
        }

        public Version GetVersion() { throw new NotImplementedException(); }
        public bool Install(Version version, out string errorMessage) { throw new NotImplementedException(); }
        public bool UnInstall(Version version, out string errorMessage) { throw new NotImplementedException(); }
        public void TurnOffTheLights(Version version) { throw new NotImplementedException(); }
        public bool IsDarmConfigAvailable() { throw new NotImplementedException(); }
        public bool SetConfiguration(Dictionary<RSMConfigOptions, string> options) { throw new NotImplementedException(); }
        public bool SetSpecialConfiguration(string arguments) { throw new NotImplementedException(); }
        public void ReStartService(RSMService service) { throw new NotImplementedException(); }
        public bool IsServiceRunning(RSMService service) { throw new NotImplementedException(); }
        public void StartService(RSMService service) { throw new NotImplementedException(); }
        public bool CheckConnectivity(int port) { throw new NotImplementedException(); }
    }
}
