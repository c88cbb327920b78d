/*
 * Signs text with SHA1withRSA through BouncyCastle and returns the signature in Base64. Checking a
 * signature is handed off to RSAHW.verifySignature.
 */
using System;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Security;

namespace Server.Tools
{
    public class RSAUtils
    {
        /// <summary>
        /// SHA1withRSA 签名, 私钥为 base64 的 PKCS#8
        /// </summary>
        public static string RsaWithPrivateKeySign(string content, string privateKey)
        {
            ISigner signer = SignerUtilities.GetSigner("SHA1withRSA");
            // A malformed Base64 key throws FormatException. The decoded bytes must form a PKCS#8
            // PrivateKeyInfo for PrivateKeyFactory to accept them.
            signer.Init(true, PrivateKeyFactory.CreateKey(Convert.FromBase64String(privateKey)));
            byte[] data = Encoding.UTF8.GetBytes(content);
            signer.BlockUpdate(data, 0, data.Length);
            return Convert.ToBase64String(signer.GenerateSignature());
        }

        public static bool validSign(string content, string sign, string publicKey)
        {
            return RSAHW.verifySignature(content, sign, publicKey);
        }
    }
}
