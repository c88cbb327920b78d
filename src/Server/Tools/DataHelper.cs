/*
 * Small shared helpers. They cover exception logging through LogManager, the current Unix time in
 * seconds, protobuf-net serialization in both directions, and lowercase hex for a byte array.
 */
using System;
using System.IO;
using System.Text;

namespace Server.Tools
{
    /// <summary>
    /// 数据转换和异常日志
    /// </summary>
    public class DataHelper
    {
        public static void WriteFormatExceptionLog(Exception ex, string extMsg, bool showMsgBox = false, bool finalReport = false)
        {
            // Writes extMsg, a space and the exception's full text, including its stack trace, to
            // the Error log.
            LogManager.WriteException(extMsg + " " + ex);
        }

        public static int UnixSecondsNow()
        {
            // Whole seconds since the Unix epoch, with the fraction truncated by the cast.
            // Subtracting an epoch of unspecified Kind from UtcNow still gives the right span,
            // because subtraction ignores Kind.
            return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds;
        }

        /// <summary>
        /// protobuf 反序列化
        /// </summary>
        public static T BytesToObject<T>(byte[] bytesData, int offset, int length)
        {
            // Only the slice from offset for length bytes is deserialized, not the whole buffer.
            using (MemoryStream ms = new MemoryStream(bytesData, offset, length))
            {
                return ProtoBuf.Serializer.Deserialize<T>(ms);
            }
        }

        /// <summary>
        /// protobuf 序列化
        /// </summary>
        public static byte[] ObjectToBytes<T>(T instance)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                ProtoBuf.Serializer.Serialize(ms, instance);
                return ms.ToArray();
            }
        }

        public static string Bytes2HexString(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data)
            {
                // Each byte gives two lowercase hex digits; for example, 0x0A becomes "0a".
                sb.Append(b.ToString("x2"));
            }
            return sb.ToString();
        }
    }
}
