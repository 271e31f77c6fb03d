// Stand-in for DARMConfig.exe, RSM's configuration tool: writes each option it is given, as
// /NAME VALUE (or /NAME alone, kept with an empty value), under
// HKLM\SOFTWARE\Remote Support Manager\Config, where RSM keeps its settings.
using Microsoft.Win32;

namespace StandIn
{
    public static class DARMConfig
    {
        public static int Run(string[] args)
        {
            using (RegistryKey settings = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Remote Support Manager\Config"))
            {
                for (int i = 0; i < args.Length; i++)
                {
                    bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("/");
                    settings.SetValue(args[i].TrimStart('/'), hasValue ? args[++i] : string.Empty);
                }
            }
            return 0;
        }
    }
}
