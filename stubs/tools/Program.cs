// Stand-in for the Windows tools and programs that the module runs, which can't be had here: one
// small console program, copied under each name it plays. It tells by its own file name which
// part to play; each part is in its own file and says what it stands in for.
using System;
using System.IO;
using System.Reflection;

namespace StandIn
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string name = Path.GetFileName(Assembly.GetEntryAssembly().Location).ToLowerInvariant();
            switch (name)
            {
                case "sc.exe":
                    return ServiceControl.Run(args);
                case "launchpelvero.exe":
                    return LaunchPelveRo.Run(args);
                case "msiexec.exe":
                    return MsiExec.Run(args);
                case "vncsetup.exe":
                    return VNCSetup.Install();
                case "unins000.exe":
                    return VNCSetup.Uninstall();
                case "darmconfig.exe":
                    return DARMConfig.Run(args);
                case "dotnetfx40_full_setup.exe":
                    return DotNetSetup.Run(args);
                default:
                    Console.Error.WriteLine("No stand-in is played under the name " + name);
                    return 1;
            }
        }
    }
}
