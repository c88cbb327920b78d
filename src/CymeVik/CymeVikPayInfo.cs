/*
 * Checks a payment callback and credits the order. PayVerify rejects a null request, checks the
 * request's MD5 signature with VerifyRasData against the configured pay key, and only then calls
 * AddMoney. It returns "OK", "ERR_100" for no data, "ERR_200" for a bad signature and "ERR_500"
 * for a failed order or any exception, including a missing key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;
using MUTools;
using Config;

namespace CymeVik
{
    public class CymeVikPayInfo
    {
        /// <summary>
        /// 验证
        /// </summary>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    // A null request is refused before any config is read.
                    return "ERR_100";
                }
                var config = new ReadPayConfig();
                var payAppKey = config.PayAppKey;
                if (!VerifyRasData(reqData, payAppKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // A failed signature is recorded against the "appdata" and "oid" values; if
                    // either key is missing, the throw ends in the catch below.
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["appdata"], reqData["oid"], "signature fail", "0");
                    return "ERR_200";
                }

                bool bRet = AddMoney(reqData);
                return bRet ? "OK" : "ERR_500";
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "ERR_500";
            }
        }

        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            var readConfig = new ReadConfig();
            string tmOrderId = requstInfo["appdata"];
            // The server id is the last five characters of the order id, parsed as an int so
            // leading zeros drop: "...00012" gives "12". A shorter or non-numeric id throws, and
            // PayVerify catches it.
            string serviceId = Convert.ToString(Int32.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            PayInfo payInfo = new PayInfo()
            {
                DiSanFangOrderId = requstInfo["oid"],
                Price = requstInfo["realAmount"],
                ServerId = serviceId,
                TmOrderId = tmOrderId,
                Uid = readConfig.PlatformName + requstInfo["uid"]
            };
            // Only the string "0" counts as success; any other reply is logged and returns false.
            string msg = ExChangeResultManager.VerifyOrder(payInfo);
            if ("0" == msg)
            {
                return true;
            }
            else
            {
                LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
                return false;
            }
        }
        private static bool VerifyRasData(IDictionary<string, string> reqData, string payKey)
        {
            // Copying into a SortedDictionary orders the keys, so the signed string does not
            // depend on the order the request arrived in.
            SortedDictionary<string, string> baseString = new SortedDictionary<string, string>();
            foreach (KeyValuePair<string, string> item in reqData)
            {
                baseString.Add(item.Key, item.Value);
            }
            // The filtered map, built with "auth" passed to the filter, is what gets concatenated;
            // the pay key is appended after a "&".
            Dictionary<string, string> filterResultMap = Sort.FilterParaIsNullOrEmpty(baseString, "auth");
            //构造待签名字符串
            string data = Sort.ConCatStr(filterResultMap) + "&" + payKey;
            //获取客户端传上来的auth的值
            string auth = reqData["auth"];
            //进行MD5加密验证验证
            var newAuth = MD5Hashing.HashString(data).ToLower();
            // Both hashes are lower-cased, so the comparison ignores case; a missing "auth" key
            // throws here.
            bool bRet = newAuth.Equals(auth.ToLower());
            if (!bRet)
            {
                LogManager.WriteLog(LogTypes.Pay, "basestring=" + Sort.ConCatStr(filterResultMap) + "===md5字符串比较原字符auth=" + auth + "===新加密串=" + newAuth);
            }

            return bRet;
        }
    }
}
