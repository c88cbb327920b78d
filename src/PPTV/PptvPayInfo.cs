/*
 * Handles a payment notification. PayVerify checks the request's MD5 signature against the
 * configured secret key, then AddMoney builds a PayInfo from the request and passes it to
 * ExChangeResultManager.VerifyOrder. The caller gets a code/message pair: code 1 when VerifyOrder
 * returns "0", and code 4 when the signature does not match, in which case the order is also
 * recorded with "signature fail". Code 2 covers a null request, a failed order, or any exception,
 * including a missing key.
 */
using System.Collections.Generic;
using Config;
using MUTools;
using Server.Tools;
using System;

namespace PPTV
{
    /// <summary>
    /// PptvPayInfo 的摘要说明
    /// </summary>
    public class PptvPayInfo
    {
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return string.Format("\"code\":\"{0}\", \"message\":\"{1}\"", "2", "读取参数错误");

                }

                Config.ReadPayConfig readPayConfig = new Config.ReadPayConfig();
                string secretKey = readPayConfig.SecretKey;

                if (!VerifyRasData(reqData, secretKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败：");

                   ExChangeResultManager.SaveResultChargeServerToDB(reqData["oid"], "", "signature fail", "0");

                    // "验签失败";
                    return string.Format("\"code\":\"{0}\", \"message\":\"{1}\"", "4", "验证失败");
                }

                bool isAddMonery = AddMoney(reqData);
                return isAddMonery ? string.Format("\"code\":\"{0}\", \"message\":\"{1}\"", "1", "支付成功") : string.Format("\"code\":\"{0}\", \"message\":\"{1}\"", "2", "支付失败");
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return string.Format("\"code\":\"{0}\", \"message\":\"{1}\"", "2", "支付失败");
            }

        }


        /// <summary>
        /// 充值
        /// </summary>
        /// <returns></returns>
        static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            Config.ReadConfig readConfig = new Config.ReadConfig();
            string tmOrderId = requstInfo["extra"];
            // The last five characters of extra give the server id, parsed as an integer so
            // leading zeros drop: an extra ending in "00012" gives "12". If extra is shorter than
            // five characters or holds non-digits there, the code throws and the caller returns
            // code 2.
            string serverId = Convert.ToString(int.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            PayInfo payInfo = new PayInfo
            {
                DiSanFangOrderId = requstInfo["oid"],
                Price = requstInfo["amount"],
                ServerId = serverId,
                TmOrderId = tmOrderId,
                Uid = readConfig.PlatformName + requstInfo["username"].ToUpper()
            };

            // Only a return of "0" counts as success; any other value is logged with the order id
            // and reported as a failed payment.
            string reValue = ExChangeResultManager.VerifyOrder(payInfo);
            if ("0" == reValue)
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
            return false;
        }

        private static bool VerifyRasData(IDictionary<string, string> reqData, string key)
        {
            // Six request fields are joined with no separators in this fixed order and the secret
            // key is appended. The MD5 of that string must equal sign, with case ignored on both
            // sides.
            string body = reqData["sid"];
                body += reqData["username"];
                body += reqData["roid"];
                body += reqData["oid"];
                body += reqData["amount"];
                body += reqData["time"];
                body += key;
            string md5Body = MD5Hashing.HashString(body).ToLower();
                return md5Body.Equals(reqData["sign"].ToLower());
            
        }
    }
}
