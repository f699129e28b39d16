using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Infra.Service
{
    public static class ZipUtility
    {
        /// <summary>
        /// The UTF-8 text of base64 gzip content, such as a distribution reply's docZip.
        /// </summary>
        public static string DecompressUTF8(string base64)
        {
            using (var gzip = new GZipStream(new MemoryStream(Convert.FromBase64String(base64)), CompressionMode.Decompress))
            using (var leitor = new StreamReader(gzip, Encoding.UTF8))
            {
                return leitor.ReadToEnd();
            }
        }
    }
}
