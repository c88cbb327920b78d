/*
 * Checks RSA signatures made with SHA1 against a public key given as Base64 DER in the X.509
 * public key structure. verifySignature decodes the key and the signature from Base64, builds an
 * RSACryptoServiceProvider through DecodeX509PublicKey, and verifies the UTF-8 bytes of the data.
 * DecodeX509PublicKey walks the DER bytes by hand with a BinaryReader, using ReadASNLength for
 * each length field, and pulls out the modulus and exponent. It returns null when an expected tag
 * is not where it looks for it.
 */
using System;
using System.Text;
using System.Linq;
using System.Security.Cryptography;
using System.IO;

namespace Server.Tools
{
    public class RSAHW
    {

        /// <summary>
        /// Returns true only when the signature matches; malformed Base64 in either argument throws
        /// FormatException to the caller.
        /// </summary>
        public static bool verifySignature(String transdata, String sign, string publickey)
        {
            byte[] keyBytes =Convert.FromBase64String(publickey);
            using (RSACryptoServiceProvider rsa = DecodeX509PublicKey(keyBytes))
            {
                byte[] dataBytes = Encoding.UTF8.GetBytes(transdata);

                byte[] signatureBytes = Convert.FromBase64String(sign);

                // The signer must have hashed the same UTF-8 bytes with SHA1 and signed them with
                // the matching private key.
                return rsa.VerifyData(dataBytes, "SHA1", signatureBytes);
            }
        }
        
        private static int ReadASNLength(BinaryReader reader)
        {
            //Note: this method only reads lengths up to 4 bytes long as
            //this is satisfactory for the majority of situations.
            int length = reader.ReadByte();
            if ((length & 0x00000080) == 0x00000080) //is the length greater than 1 byte
            {
                // Only the low four bits give the count of length bytes, and the count must be at
                // most 4 to fit the buffer.
                int count = length & 0x0000000f;
                byte[] lengthBytes = new byte[4];
                reader.Read(lengthBytes, 4 - count, count);
                // E.g. bytes 0x82 0x01 0x0F: count 2, buffer [0,0,0x01,0x0F], reversed to
                // [0x0F,0x01,0,0], read as 271 on a little-endian machine. A byte without the top
                // bit, such as 0x30, is the length itself (48).
                Array.Reverse(lengthBytes);
                length = BitConverter.ToInt32(lengthBytes, 0);
            }
            return length;
        }

        private static RSACryptoServiceProvider DecodeX509PublicKey(byte[] x509key)
        {
            // The algorithm identifier must equal these bytes exactly, or the method returns null.
            byte[] SeqOID = { 0x2A, 0x86, 0x48, 0x86, 0xF7, 0x0D, 0x01, 0x01, 0x01 };

            MemoryStream mem = new MemoryStream(x509key);
            BinaryReader binr = new BinaryReader(mem);
            byte bt = 0;


            bt = binr.ReadByte();	//读入第1个byte，因该是0x30
            if (bt == 0x30)
            {
                // The outer length is read only to move past it.
                ReadASNLength(binr);
            }
            else
                return null;

            int elementLength = 0;
            bt = binr.ReadByte();	//读入第2个byte，该是0x30，但也有是0x31
            if (bt == 0x30)
            {
                // elementLength is kept so that whatever follows the identifier inside this
                // sequence can be skipped.
                elementLength = ReadASNLength(binr);	//element 的 长度长度是√   
            }
            else
                return null;

            bt = binr.ReadByte();	//读入第3个byte，该是是0x06
            if (bt == 0x06)
            {
                int length = ReadASNLength(binr);
                byte[] seq = new byte[length];
                binr.Read(seq, 0, seq.Length);

                if (!SeqOID.SequenceEqual(seq))//这里抄了网上的代码，有一个网友写道，直接读取会报错，实际操作是用SequenceEqual方法比较；
                    return null;

                // The 2 covers the identifier's tag byte and its one-byte length, e.g.
                // elementLength 13 and length 9 leave 2 bytes to skip.
                int remain = elementLength - 2 - length;
                binr.ReadBytes(remain);
            }

            bt = binr.ReadByte();
            if (bt == 0x03)
            {
                ReadASNLength(binr);
                // Skips the bit string's leading unused-bits byte before the key sequence.
                binr.ReadByte();
                if (binr.ReadByte() == 0x30)
                {
                    ReadASNLength(binr);
                    if (binr.ReadByte() == 0x02)
                    {
                        int modulusSize = ReadASNLength(binr);
                        byte[] modulus = new byte[modulusSize];
                        binr.Read(modulus, 0, modulus.Length);

                        // A leading zero byte keeps a DER integer positive; RSAParameters wants
                        // the plain magnitude, so it is dropped, e.g. 129 bytes become 128.
                        if (modulus[0] == 0)
                        {
                            byte[] bitemp = new byte[modulus.Length - 1];
                            Array.Copy(modulus, 1, bitemp, 0, modulus.Length - 1);
                            modulus = bitemp;
                        }

                        if (binr.ReadByte() == 0x02)
                        {
                            int exponentSize = ReadASNLength(binr);
                            byte[] exponent = new byte[exponentSize];
                            binr.Read(exponent, 0, exponent.Length);

                            // Only the modulus and exponent are set, so this object can verify
                            // signatures but not create them.
                            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider();
                            RSAParameters rsakeyinfo = new RSAParameters();
                            rsakeyinfo.Modulus = modulus;
                            rsakeyinfo.Exponent = exponent;

                            rsa.ImportParameters(rsakeyinfo);

                            return rsa;
                        }
                    }
                }
            }

            // Reached when the bit string, sequence or integer tags do not match.
            return null;
        }
    }
}
