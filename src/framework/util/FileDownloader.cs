using System.IO;
using System.Net;

namespace dradaria.agent.framework.util
{
    /// <summary>
    /// Fetches a file from a file:// or http(s) URL.
    /// </summary>
    public static class FileDownloader
    {
        /// <summary>
        /// Fetches the URL into path, leaving no partial file when the fetch fails.
        /// </summary>
        public static void Download(string url, string path)
        {
            string partial = path + ".part";
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, partial);
                }
                File.Delete(path);
                File.Move(partial, path);
            }
            finally
            {
                File.Delete(partial);
            }
        }
    }
}
