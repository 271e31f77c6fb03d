using System;
using System.IO;
using System.Security.Cryptography;
using dradaria.agent.framework.util;

namespace dradaria.agent.framework.Communication
{
    /// <summary>
    /// A file of the SIS repository and its copy in the cache folder.
    /// </summary>
    public class FileDescription
    {
        public FileDescription(string resourcePath)
        {
            ResourcePath = resourcePath;
        }

        /// <summary>
        /// The file's path in the repository, '/' separated.
        /// </summary>
        public string ResourcePath { get; private set; }

        /// <summary>
        /// The MD5 of the file's content, in hex.
        /// </summary>
        public string Checksum { get; set; }

        public long Size { get; set; }

        public bool VerifySizeAndChecksum { get; set; }

        /// <summary>
        /// Where the copy lies: the resource path under the cache folder.
        /// </summary>
        public string LocalPath
        {
            get { return Path.Combine(Utility.GetCacheFolder(), ResourcePath.Replace('/', Path.DirectorySeparatorChar)); }
        }

        /// <summary>
        /// True when the copy exists and, if asked, has the expected size and checksum.
        /// </summary>
        public bool IsValid
        {
            get
            {
                FileInfo file = new FileInfo(LocalPath);
                if (!file.Exists)
                {
                    return false;
                }
                if (!VerifySizeAndChecksum)
                {
                    return true;
                }
                if (file.Length != Size)
                {
                    return false;
                }
                using (MD5 md5 = MD5.Create())
                using (FileStream stream = file.OpenRead())
                {
                    string hash = BitConverter.ToString(md5.ComputeHash(stream)).Replace("-", string.Empty);
                    return string.Equals(hash, Checksum, StringComparison.OrdinalIgnoreCase);
                }
            }
        }
    }
}
