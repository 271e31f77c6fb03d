using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace SISRepository.Xmls
{
    /// <summary>
    /// A range of agent versions and the generic files meant for them.
    /// </summary>
    public class GenericFilesRange
    {
        public Version MinimumVersion { get; set; }
        public Version MaximumVersion { get; set; }
        public List<GenericFile> Files { get; set; }

        /// <summary>
        /// The file whose resource path ends in the given name, in any letter case; null if absent.
        /// </summary>
        public GenericFile GenericFilesGet(string name)
        {
            return Files.Find(delegate(GenericFile file) { return string.Equals(Path.GetFileName(file.ResourcePath), name, StringComparison.OrdinalIgnoreCase); });
        }
    }

    /// <summary>
    /// The SIS catalog: a GenericFiles element of Range elements (MinimumVersion, MaximumVersion),
    /// each of File elements (ResourcePath, Version, Checksum, Size).
    /// </summary>
    public class GenericFilesXml
    {
        public const string CATALOG_FILE_NAME = "GenericFiles.xml";

        private readonly string path;

        public GenericFilesXml(string folder)
        {
            path = Path.Combine(folder, CATALOG_FILE_NAME);
        }

        /// <summary>
        /// The catalog's ranges, null when there is no catalog in the folder.
        /// </summary>
        public GenericFilesRange[] RangeGet()
        {
            if (!File.Exists(path))
            {
                return null;
            }
            XmlDocument document = new XmlDocument();
            document.Load(path);
            List<GenericFilesRange> ranges = new List<GenericFilesRange>();
            foreach (XmlElement rangeElement in document.DocumentElement.SelectNodes("Range"))
            {
                GenericFilesRange range = new GenericFilesRange();
                range.MinimumVersion = new Version(rangeElement.GetAttribute("MinimumVersion"));
                range.MaximumVersion = new Version(rangeElement.GetAttribute("MaximumVersion"));
                range.Files = new List<GenericFile>();
                foreach (XmlElement fileElement in rangeElement.SelectNodes("File"))
                {
                    GenericFile file = new GenericFile();
                    file.ResourcePath = fileElement.GetAttribute("ResourcePath");
                    file.Version = new Version(fileElement.GetAttribute("Version"));
                    file.Checksum = fileElement.GetAttribute("Checksum");
                    file.Size = long.Parse(fileElement.GetAttribute("Size"));
                    range.Files.Add(file);
                }
                ranges.Add(range);
            }
            return ranges.ToArray();
        }
    }
}
