/*
 * Handles a payment notification and answers with the plain words "success" or "failure".
 * PayVerify checks an MD5 signature over the request fields and the configured secret key, and
 * records a mismatch with "signature fail". It then rejects any trade_status other than "1". Only
 * after both checks does AddMoney turn the request into a PayInfo for
 * ExChangeResultManager.VerifyOrder. A null request, a missing field, or any exception also gives
 * "failure".
 */
using System;
using System.Collections;
using System.Collections.Generic;
using MUTools;
using Server.Tools;

namespace VelneLor
{
    /// <summary>
    /// VelneLorPayInfo 的摘要说明
    /// </summary>
    public class VelneLorPayInfo
    {
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return "failure";
                }

                Config.ReadPayConfig readPayConfig = new Config.ReadPayConfig();
                string secretKey = readPayConfig.SecretKey;

                if (!VerifyRasData(reqData, secretKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // "验签失败";
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["cp_bill_no"], reqData["bill_no"], "signature fail", "0");
                    return "failure";
                }

                // This runs after the signature check, so trade_status is one of the signed
                // fields; only the exact string "1" passes, and a rejected status is logged but
                // not recorded as an order result.
                if (!reqData["trade_status"].Equals("1"))  //0未支付；1已支付
                {
                    LogManager.WriteLog(LogTypes.Pay, "trade_status=" + reqData["trade_status"]);
                    return "failure";
                }

                bool isAddMonery = AddMoney(reqData);
                return isAddMonery ? "success" : "failure";

            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "failure";
            }

        }


        /// <summary>
        /// 充值
        /// </summary>
        /// <returns></returns>
        static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            Config.ReadConfig readConfig = new Config.ReadConfig();
            string tmOrderId = requstInfo["cp_bill_no"];
            // The server id is the last five characters of cp_bill_no as an integer, for example
            // an id ending in "00305" becomes "305"; a shorter id throws and ends in "failure".
            string serverId = Convert.ToString(int.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            PayInfo payInfo = new PayInfo
            {
                DiSanFangOrderId = requstInfo["bill_no"],
                Price = requstInfo["price"],
                ServerId = serverId,
                TmOrderId = tmOrderId,
                Uid = readConfig.PlatformName + requstInfo["user_id"]
            };

            // Only a return of "0" counts as success; any other value is logged with the order id.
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
            // 测试服和正式服通用的签名验证方法
            string body = reqData["cp_id"];
            // Seven fields are concatenated without separators in this order, then the key is
            // appended. sign is compared to the MD5 of that string with case ignored.
            body += reqData["game_id"];
            body += reqData["server_id"];
            body += reqData["user_id"];
            body += reqData["bill_no"];
            body += reqData["price"];
            body += reqData["trade_status"];
            body += key;
            string md5Body = MD5Hashing.HashString(body).ToLower();
            // 验签
            return md5Body.Equals(reqData["sign"].ToLower());
        }
    }
}
