/*
 * Computes raw 16-byte MD5 digests, either of text after UTF-8 encoding or of bytes as given. A
 * new MD5 instance is created for each call.
 */
using System.Security.Cryptography;
using System.Text;

namespace Server.Tools
{
    public class MD5Core
    {
        public static byte[] GetHash(string input)
        {
            return GetHash(Encoding.UTF8.GetBytes(input));
        }

        public static byte[] GetHash(byte[] input)
        {
            using (MD5 md5 = MD5.Create())
            {
                return md5.ComputeHash(input);
            }
        }
    }
}
