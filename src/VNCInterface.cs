using System;

namespace RemoteControl
{
    /// <summary>
    /// Installs, configures and checks VNC.
    /// </summary>
    public class VNCInterface
    {
        public VNCInterface(string installerPath)
        {
        }

        public Version GetVersion() { throw new NotImplementedException(); }
        public bool IsReallyInstalled() { throw new NotImplementedException(); }
        public bool Install() { throw new NotImplementedException(); }
        public bool UnInstall(Version version) { throw new NotImplementedException(); }
        public void ConfigureVNC() { throw new NotImplementedException(); }
        public static void KillSetupProcesses() { throw new NotImplementedException(); }
        public static void StopService() { throw new NotImplementedException(); }
        public static void StartService() { throw new NotImplementedException(); }
        public static void SetKickRDP(bool kick) { throw new NotImplementedException(); }
        public static void SetRegistryWhoInstalled() { throw new NotImplementedException(); }
        public static bool CheckIfWeInstalledUltraVNC() { throw new NotImplementedException(); }
        public static bool CheckConnectivity(int port) { throw new NotImplementedException(); }
    }
}
