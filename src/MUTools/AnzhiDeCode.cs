/*
 * Holds a payment record type and Triple DES helpers that turn text into Base64 ciphertext and
 * back. PayInfo carries order, server, user and price strings, and its Success is always
 * "TRADE_SUCCESS". Encrypt3Des and Decrypt3Des both use ECB mode with a key made from the ASCII
 * bytes of the key string. That string must therefore be 16 or 24 characters long, and text only
 * round-trips when both calls get the same key.
 */
using Server.Tools;
using System;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace MUTools
{
    public  class PayInfo
    {
       /// <summary>
       /// 自己订单号
       /// </summary>
        public string TmOrderId { get; set; }
       /// <summary>
       /// 服务器ID
       /// </summary>
        public string ServerId {get;set;}
       /// <summary>
       /// 用户ID
       /// </summary>
        public string Uid { get; set; }
       /// <summary>
       /// 第三方订单号
       /// </summary>
        public string DiSanFangOrderId { get; set; }
        /// <summary>
        /// 是否成功
        /// </summary>
        public string Success { get { return "TRADE_SUCCESS"; } }
        /// <summary>
        /// 价格
        /// </summary>
        public string Price { get; set; }
    }

    public  class AnzhiDeCode
     {
        /// <summary>
        /// Padding is left at the provider default; the result is the Base64 of the cipher bytes of
        /// the UTF-8 source.
        /// </summary>
        public static string Encrypt3Des(string source, string key) 
        {
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            provider.Key = Encoding.ASCII.GetBytes(key);
            provider.Mode = CipherMode.ECB;
            ICryptoTransform transform = provider.CreateEncryptor();
            byte[] bytes = Encoding.UTF8.GetBytes(source);
            return Convert.ToBase64String(transform.TransformFinalBlock(bytes, 0, bytes.Length));
        }
        /// <summary>
        /// 解密
        /// </summary>
        public static string Decrypt3Des(string source, string key)
        {
            TripleDESCryptoServiceProvider provider = new TripleDESCryptoServiceProvider();
            // The key is set outside the try, so a key of the wrong length throws to the caller
            // instead of returning an empty string.
            provider.Key = Encoding.ASCII.GetBytes(key);
            provider.Mode = CipherMode.ECB;
            // PKCS7 must match how the ciphertext was padded, or TransformFinalBlock throws.
            provider.Padding = PaddingMode.PKCS7;
            ICryptoTransform transform = provider.CreateDecryptor();
            string res = "";
            try 
            {
                byte[] bytes = Convert.FromBase64String(source);
                byte[] decrypted = transform.TransformFinalBlock(bytes, 0, bytes.Length);
                res = Encoding.UTF8.GetString(decrypted);
                return res;
            } 
            catch (Exception)
            {
                // Bad Base64, a wrong key or bad padding all end here and yield "", so a failure
                // looks the same as an empty plaintext.
                LogManager.WriteLog(LogTypes.Error, "安智解密失败");
            }
            return res;
        }
    }
}
