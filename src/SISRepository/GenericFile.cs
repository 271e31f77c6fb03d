using System;
using dradaria.agent.framework.Communication;

namespace SISRepository
{
    /// <summary>
    /// A file that the SIS catalog lists.
    /// </summary>
    public class GenericFile
    {
        public string ResourcePath { get; set; }
        public Version Version { get; set; }
        public string Checksum { get; set; }
        public long Size { get; set; }

        /// <summary>
        /// Where the file lies once downloaded.
        /// </summary>
        public string AssetLocation
        {
            get { return new FileDescription(ResourcePath).LocalPath; }
        }
    }
}
