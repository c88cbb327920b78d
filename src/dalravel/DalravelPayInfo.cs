/*
 * Handles a Dalravel payment notification. It recomputes the lowercase MD5 of the nine notified
 * fields, concatenated in fixed order and followed by the pay secret, and only on a match credits
 * the order through VerifyOrder. The platform is answered "1" on success and "0" on any failure,
 * including exceptions such as a missing field. A signature mismatch is also saved as a charge
 * result before answering.
 */
using System;
using System.Collections.Generic;
using MUTools;
using Config;
using System.Web;
using Server.Tools;

namespace dalravel
{
    public class DalravelPayInfo
    {
        public static string PayVerify(IDictionary<string, string> reData)
        {
            try
            {
                if (reData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reData==null");
                    return "0";// 参数无效
                }

                string OrderNo = reData["OrderNo"];
                string OutPayNo = reData["OutPayNo"];
                string UserID = reData["UserID"];
                string ServerNo = reData["ServerNo"];
                string PayType = reData["PayType"];
                string Money = reData["Money"];
                string PMoney = reData["PMoney"];
                string PayTime = reData["PayTime"];
                string Sign = reData["Sign"];

                ReadPayConfig read = new ReadPayConfig();
                string secretKey = read.SecretKey;

                // Fields are joined without separators, so the sign holds only if the platform
                // builds it in exactly this order.
                string strTemp = OrderNo + OutPayNo + UserID + ServerNo + PayType + Money + PMoney + PayTime + secretKey;
                string newSign = MD5Hashing.HashString(strTemp).ToLower();

                // The received sign is lowercased, so its hex case does not matter.
                if (!newSign.Equals(Sign.ToLower()))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败 newSign" + newSign + "===sign" + Sign);
                    ExChangeResultManager.SaveResultChargeServerToDB(reData["OutPayNo"], reData["OrderNo"], "signature fail", "0");
                    return "0"; // 签名失败
                }

                bool addResult = AddMoney(reData);
                if (addResult)
                {
                    return "1";// "操作成功
                }
                else
                {
                    return "0";// 操作失败
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "0";
            }
        }

        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            ReadConfig read = new ReadConfig();

            string OutPayNo = requstInfo["OutPayNo"];
            // The server ID is taken from the last five characters of the order ID, e.g. an
            // OutPayNo ending in 00012 gives "12"; an ID shorter than five characters or with
            // non-digits there throws, and the caller answers "0".
            string servId = Convert.ToString(Int32.Parse(OutPayNo.Substring(OutPayNo.Length - 5, 5)));
            // Money is passed through unchanged as the price, and the user ID is the platform name
            // prefixed to the notified UserID.
            PayInfo payInfo = new PayInfo()
            {
                DiSanFangOrderId = requstInfo["OrderNo"],
                Price = requstInfo["Money"],
                ServerId = servId,
                TmOrderId = OutPayNo,
                Uid = read.PlatformName + requstInfo["UserID"]
            };

            string res = ExChangeResultManager.VerifyOrder(payInfo);
            if ("0" == res)
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + OutPayNo);

            return false;
        }
    }
}
