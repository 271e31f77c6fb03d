using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using RemoteControl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RemoteControl.Tests
{
    /// <summary>
    /// Runs the module as the start does, in a fresh cache, and reads what it prints.
    /// </summary>
    internal static class TestSupport
    {
        private static readonly StringBuilder output = new StringBuilder();
        public static readonly string Root;

        /// <summary>
        /// A file:// SIS URL with nothing behind it.
        /// </summary>
        public static readonly string MissingSIS = new Uri(Path.Combine(Path.GetTempPath(), "no-sis-here")).AbsoluteUri;

        static TestSupport()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            foreach (string folder in new[] { "Cache", "Temp", "sis" })
            {
                if (Directory.Exists(Path.Combine(baseDir, folder)))
                {
                    Directory.Delete(Path.Combine(baseDir, folder), true);
                }
            }
            Root = baseDir;
            while (!Directory.Exists(Path.Combine(Root, "stubs")))
            {
                Root = Path.GetDirectoryName(Root.TrimEnd(Path.DirectorySeparatorChar));
            }
            // The stand-ins in stubs/bin are found on PATH, as the README's start puts them.
            Environment.SetEnvironmentVariable("PATH", Path.Combine(Root, "stubs", "bin") + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            Console.SetOut(TextWriter.Synchronized(new StringWriter(output)));
            // The module exists, its config handlers registered, before the first line, as the start makes it.
            Module = RemoteControlMainentance.Instance;
        }

        public static readonly RemoteControlMainentance Module;

        public static string Printed
        {
            get
            {
                lock (Console.Out) // the lock the synchronized writer takes
                {
                    return output.ToString();
                }
            }
        }

        /// <summary>
        /// Lays out a SIS folder with make-sis.sh and returns its file:// URL.
        /// </summary>
        public static string MakeSIS(string name, string environment, params string[] files)
        {
            string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sis", name);
            Run("bash", string.Format("-c \"{0} '{1}/stubs/sis/make-sis.sh' '{2}' {3}\"", environment, Root, folder, string.Join(" ", files)));
            return new Uri(folder).AbsoluteUri;
        }

        public static void Run(string file, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false }))
            {
                process.WaitForExit();
                Assert.Equal(0, process.ExitCode);
            }
        }

        /// <summary>
        /// Runs one of the module's watchdog passes on this thread and returns what it printed.
        /// </summary>
        public static string Pass(string watchdog)
        {
            int mark = Printed.Length;
            typeof(RemoteControlMainentance).GetMethod(watchdog, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(Module, null);
            return Printed.Substring(mark);
        }

        /// <summary>
        /// Makes the next pass report whatever it finds, as after a start.
        /// </summary>
        public static void ForgetReports()
        {
            foreach (string field in new[] { "RSM_Previous_Config", "VNC_Previous_Config" })
            {
                ((Dictionary<string, string>)Field(field).GetValue(Module)).Clear();
            }
        }

        public static FieldInfo Field(string name)
        {
            return typeof(RemoteControlMainentance).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic);
        }

        /// <summary>
        /// Waits until the printed text after mark holds every one of texts.
        /// </summary>
        public static string WaitFor(int mark, params string[] texts)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            while (true)
            {
                string printed = Printed.Substring(mark);
                if (Array.TrueForAll(texts, printed.Contains) || DateTime.Now > end)
                {
                    return printed;
                }
                Thread.Sleep(100);
            }
        }
    }
}
