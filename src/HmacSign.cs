/*
 * Builds signature strings from a content string and a key, both read as UTF-8: one as HMAC-MD5 in
 * hex, the other as Base64 of whatever algorithm HMAC.Create() supplies.
 */
using System;
using System.Security.Cryptography;
using System.Text;

/// <summary>
/// 小米支付签名类
/// </summary>
public class HmacSign
{
    public static string MakeHmacMd5Sig(string content, string key)
    {
        
        byte[] KeyBytes = Encoding.UTF8.GetBytes(key);
        byte[] ContentBytes = Encoding.UTF8.GetBytes(content);

        byte[] HashValue;
        using (HMACMD5 hmacMd5 = new HMACMD5(KeyBytes))
        {
            HashValue = hmacMd5.ComputeHash(ContentBytes);
        }

        // Each byte becomes two uppercase hex digits, so the 16-byte MD5 result gives a
        // 32-character string.
        string buf = "";
        for (int i = 0; i < HashValue.Length; i++)
        {
            buf += HashValue[i].ToString("X2");
        }

        return buf;

    }

    public static string MakeHmacSha1Sig(string content, string key)
    {
        byte[] hashVal;
        using (HMAC hmac = HMAC.Create())
        {
            hmac.Key = Encoding.UTF8.GetBytes(key);

            hashVal = hmac.ComputeHash(Encoding.UTF8.GetBytes(content));
        }

        return Convert.ToBase64String(hashVal);
    }
}
