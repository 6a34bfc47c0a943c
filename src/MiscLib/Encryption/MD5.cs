/*
 * Hashes a stream or a file with the framework's MD5, returned as lowercase hex.
 */
using System.IO;
using System.Text;

namespace MiscLib.Encryption
{
    public static class MD5
    {
        // the MD5 of the stream as 32 lowercase hex digits, as md5sum prints it
        public static string Compute(Stream stream)
        {
            using (System.Security.Cryptography.MD5 md5 = System.Security.Cryptography.MD5.Create())
            {
                StringBuilder hex = new StringBuilder();
                // ToString("x2") gives two zero-padded digits per byte, so the 16-byte hash yields
                // exactly 32 characters.
                foreach (byte b in md5.ComputeHash(stream))
                    hex.Append(b.ToString("x2"));
                return hex.ToString();
            }
        }

        public static string ComputeFromFile(string path)
        {
            // The file is opened read-only and disposed even if hashing throws.
            using (FileStream stream = File.OpenRead(path))
            {
                return Compute(stream);
            }
        }
    }
}
