using System.IO;
using System.IO.Compression;
using System.Text;

namespace MelvoVia.Utilities
{
    /// <summary>
    /// GZip over the UTF-8 bytes of a text, so a value comes back exactly as it was stored.
    /// </summary>
    public static class Compress
    {
        public static byte[] Zip(string text)
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            using (var output = new MemoryStream())
            {
                using (var gzip = new GZipStream(output, CompressionMode.Compress))
                {
                    gzip.Write(bytes, 0, bytes.Length);
                }
                return output.ToArray();
            }
        }

        public static string Unzip(byte[] data)
        {
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
            using (var reader = new StreamReader(gzip, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
    }
}
