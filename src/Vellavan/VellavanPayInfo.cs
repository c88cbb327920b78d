/*
 * Handles a payment notification. PayVerify requires status "1" and checks an MD5 signature built
 * over a fixed field order with the configured secret key, recording failed signatures. Verified
 * orders go to AddMoney, which builds a PayInfo and passes it to
 * ExChangeResultManager.VerifyOrder.
 */
using System;
using System.Collections.Generic;
using Server.Tools;

namespace Vellavan
{
    public class VellavanPayInfo
    {
        /// <returns>1:success,100:充值验证失败,101:其他原因返回</returns>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return "101";
                }
                // A missing key makes the dictionary indexer throw, which the catch maps to "101".
                if (!reqData["status"].Equals("1"))  //0未支付；1已支付
                {
                    LogManager.WriteLog(LogTypes.Pay, string.Format("status={0}", reqData["status"]));
                    return "101";
                }

                var payConfig = new Config.ReadPayConfig();
                string appKey = payConfig.SecretKey;

                //检验数字签名
                if (!VerifyRasData(reqData, appKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // Records the failure against the local order number from custominfo and the
                    // remote ordernum.
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["custominfo"], reqData["ordernum"], "signature fail", "0");
                    return "100";
                }

                bool ret = AddMoney(reqData);
                return ret ? "1" : "101";
            }
            catch (Exception err)
            {
                LogManager.WriteException("充值异常：" + err);
                return "101"; //充值异常
            }
        }

        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();
            string custominfo = requstInfo["custominfo"];
            // The server ID comes from the last five characters of custominfo, the zero-padded
            // server ID at the end of GetOrder's numbers; int.Parse drops leading zeros, so 00012
            // becomes "12".
            string serverid = Convert.ToString(int.Parse(custominfo.Substring(custominfo.Length - 5, 5)));
            // Uid is the platform name followed by openid, and amount goes through
            // FenZhuanYuan.Yuan.
            MUTools.PayInfo info = new MUTools.PayInfo
            {
                DiSanFangOrderId = requstInfo["ordernum"], 
                Price = MUTools.FenZhuanYuan.Yuan(requstInfo["amount"]),
                ServerId = serverid,
                TmOrderId = custominfo,
                Uid = objReadConfig.PlatformName + requstInfo["openid"]
            };
            string err = ExChangeResultManager.VerifyOrder(info);
            if ("0" == err)
            {
                return true;
            }
            else
            {
                LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + custominfo);
                return false;
            }
        }

        private static bool VerifyRasData(IDictionary<string, string> reqData, string appKey)
        { //支付系统要求签名原串的顺序不变，且不包含key本身

            //原文本			
            //serverid|custominfo|openid|ordernum|status|paytype|amount|errdesc|paytime|sign

            string baseCont = reqData["serverid"];
            // Each field is appended after a | separator, so an empty field still leaves its
            // separator; an empty errdesc, for example, gives "||".
            baseCont += "|" + reqData["custominfo"];
            baseCont += "|" + reqData["openid"];
            baseCont += "|" + reqData["ordernum"];
            baseCont += "|" + reqData["status"];
            baseCont += "|" + reqData["paytype"];
            baseCont += "|" + reqData["amount"];
            baseCont += "|" + reqData["errdesc"];
            baseCont += "|" + reqData["paytime"];
            baseCont += "|" + appKey;
            // The joined text is MD5-hashed and lower-cased, and the received sign is lower-cased
            // too, so the comparison ignores letter case.
            string dataSign = MD5Hashing.HashString(baseCont).ToLower();
            bool ret = dataSign.Equals(reqData["sign"].ToLower());
            if (!ret)//签名不匹配
                LogManager.WriteLog(LogTypes.Pay, "验证失败：newSign=" + dataSign + "===sign" + reqData["sign"]);

            return ret;
        }
    }
}
