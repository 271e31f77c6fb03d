using System;
using System.IO;
using System.Text;
using System.Threading;
using SISRepository.Xmls;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// The agent's folders and small helpers.
    /// </summary>
    public static class Utility
    {
        /// <summary>
        /// The folder the program runs from, without a trailing separator.
        /// </summary>
        public static string ApplianceBaseDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        /// <summary>
        /// The Cache folder under the program's folder, where downloads are kept; made when missing.
        /// </summary>
        public static string GetCacheFolder()
        {
            return Directory.CreateDirectory(Path.Combine(ApplianceBaseDirectory, "Cache")).FullName;
        }

        /// <summary>
        /// The Temp folder under the program's folder, where the catalog is fetched; made when missing.
        /// </summary>
        public static string GetTempFolder()
        {
            return Directory.CreateDirectory(Path.Combine(ApplianceBaseDirectory, "Temp")).FullName;
        }

        /// <summary>
        /// This module's version.
        /// </summary>
        public static string GetAssemblyVersion()
        {
            return typeof(Utility).Assembly.GetName().Version.ToString();
        }

        public static string Base64DecodeUTF8(string encoded)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(encoded));
        }

        /// <summary>
        /// Waits up to the given seconds until the file is gone or can be opened for writing alone.
        /// </summary>
        public static void WaitFileReleased(string path, int seconds)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (File.Exists(path) && DateTime.Now < end)
            {
                try
                {
                    using (new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                        return;
                    }
                }
                catch (IOException)
                {
                    Thread.Sleep(500);
                }
            }
        }

        /// <summary>
        /// The number in the OS's service pack name, 0 when there is none.
        /// </summary>
        public static int GetServicePackNumber()
        {
            string digits = new string(Array.FindAll(Environment.OSVersion.ServicePack.ToCharArray(), char.IsDigit));
            return digits.Length == 0 ? 0 : int.Parse(digits);
        }

        /// <summary>
        /// Deletes the local copy of the SIS catalog, so the next fetch is fresh, and returns its path.
        /// </summary>
        public static string DeleteSISGenericFilesMetaFile()
        {
            string path = Path.Combine(GetTempFolder(), GenericFilesXml.CATALOG_FILE_NAME);
            File.Delete(path);
            return path;
        }
    }
}
