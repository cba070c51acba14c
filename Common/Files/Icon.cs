using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

namespace Common.Files
{
    public class IconNotFoundOnDrive : Exception
    {
        public IconNotFoundOnDrive(string path) : base(path)
        {
        }
    }

    public class IconInvalidFormatException : Exception
    {
        public IconInvalidFormatException(string path, Exception inner) : base(path, inner)
        {
        }
    }

    /// <summary>
    /// An icon held as base64 content, cached in the icon folder as a file named by the SHA-1 of
    /// its bytes; applications are given the cached file's path.
    /// </summary>
    public class Icon
    {
        private string _base64;

        public Icon(string iconFolder)
        {
            IconFolder = iconFolder;
        }

        public string IconFolder { get; private set; }

        /// <summary>
        /// Hex SHA-1 of the icon's bytes; empty when there is no content.
        /// </summary>
        public string Sha1 { get; private set; } = "";

        public string Base64
        {
            get { return _base64; }
            set
            {
                _base64 = value;
                Sha1 = string.IsNullOrEmpty(value) ? "" : MakeSha1(Convert.FromBase64String(value));
            }
        }

        private static string MakeSha1(byte[] data)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(data).Select(b => b.ToString("x2")));
        }

        /// <summary>
        /// The cached file's path, written from Base64 when it is not there yet; empty when there
        /// is no content.
        /// </summary>
        public string GetIconPath()
        {
            if (string.IsNullOrEmpty(_base64)) return "";

            string path = Path.Combine(IconFolder, Sha1);
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(IconFolder);
                File.WriteAllBytes(path, Convert.FromBase64String(_base64));
            }
            return path;
        }

        public static string GetIconPathFromSha1(string iconFolder, string sha1)
        {
            string path = Path.Combine(iconFolder, sha1);
            if (!File.Exists(path)) throw new IconNotFoundOnDrive(path);
            return path;
        }

        /// <summary>
        /// Reads an image file; a file that is not an image is refused. With cache set, the
        /// cached copy is written at once.
        /// </summary>
        public static Icon FromFile(string filePath, string iconFolder, bool cache)
        {
            byte[] data = File.ReadAllBytes(filePath);
            try
            {
                using (var stream = new MemoryStream(data))
                using (System.Drawing.Image.FromStream(stream, false, true)) { }
            }
            catch (Exception e) when (e is ArgumentException || e is OutOfMemoryException)
            {
                throw new IconInvalidFormatException(filePath, e);
            }

            var icon = new Icon(iconFolder) { Base64 = Convert.ToBase64String(data) };
            if (cache) icon.GetIconPath();
            return icon;
        }
    }
}
