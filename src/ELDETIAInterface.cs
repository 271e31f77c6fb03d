using System;

namespace RemoteControl
{
    /// <summary>
    /// Configures and checks ELDETIA, the RSM that comes as RSM.ZIP.
    /// </summary>
    public static class ELDETIAInterface
    {
        public static void SetWinRDPBased(bool winRDPBased) { throw new NotImplementedException(); }
        public static bool ApplyConfigAndServiceCheck() { throw new NotImplementedException(); }
        public static bool CheckAllELDETIAServicesRunning() { throw new NotImplementedException(); }
        public static void StartAllELDETIAServices() { throw new NotImplementedException(); }
    }

    /// <summary>
    /// ELDETIA's installed version.
    /// </summary>
    public static class RCUtil
    {
        public static Version GetELDETIAVersion() { throw new NotImplementedException(); }
        public static string GetELDETIAVersionAsString() { throw new NotImplementedException(); }
    }
}
