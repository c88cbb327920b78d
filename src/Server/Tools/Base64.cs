/*
 * Converts between text and its Base64 form by way of UTF-8 bytes. Decoding input that is not
 * valid Base64 throws FormatException.
 */
using System;
using System.Text;

namespace Server.Tools
{
    public class Base64
    {
        public static string EncodeBase64(string source)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(source));
        }

        public static string DecodeBase64(string result)
        {
            return Encoding.UTF8.GetString(Convert.FromBase64String(result));
        }
    }
}
