using System;
using System.IO;
using dradaria.agent.framework.util;
using SISRepository.Xmls;

namespace dradaria.agent.framework.Communication
{
    /// <summary>
    /// Fetches the generic files catalog and its files from the SIS URL.
    /// </summary>
    public class AbstractDownloader
    {
        private static readonly AbstractDownloader instance = new AbstractDownloader();

        private AbstractDownloader()
        {
        }

        public static AbstractDownloader Instance
        {
            get { return instance; }
        }

        /// <summary>
        /// Fetches the catalog from the SIS URL into the temp folder.
        /// </summary>
        public void UpdateCatalogGenericFiles()
        {
            FileDownloader.Download(GetURL(GenericFilesXml.CATALOG_FILE_NAME), Path.Combine(Utility.GetTempFolder(), GenericFilesXml.CATALOG_FILE_NAME));
        }

        /// <summary>
        /// Fetches the file into its local path unless the copy there is valid; throws when the
        /// result is not valid.
        /// </summary>
        public void GetGenericFile(FileDescription fileDescription)
        {
            if (fileDescription.IsValid)
            {
                return;
            }
            string localPath = fileDescription.LocalPath;
            Directory.CreateDirectory(Path.GetDirectoryName(localPath));
            FileDownloader.Download(GetURL(fileDescription.ResourcePath), localPath);
            if (!fileDescription.IsValid)
            {
                throw new InvalidDataException(string.Format("{0} does not match its size and checksum.", fileDescription.ResourcePath));
            }
        }

        private static string GetURL(string resourcePath)
        {
            string sisURL = ApplianceConfig.Instance.SISServerURL;
            if (string.IsNullOrEmpty(sisURL))
            {
                throw new InvalidOperationException("The SIS URL is not set.");
            }
            return sisURL.TrimEnd('/') + "/" + resourcePath.TrimStart('/');
        }
    }
}
