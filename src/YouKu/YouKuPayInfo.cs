/*
 * Handles a YouKu payment callback by recomputing an HMAC-MD5 signature over the configured
 * callback URL plus the apporderID, price and uid parameters, then credits the order through the
 * shared order check. Replies are status/desc text and report success only when the credit is
 * accepted. The pay config supplies the callback URL that forms the start of the signed string.
 */
using System.Web.Security;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Web;
using System.Web.Services;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Server.Tools;
using MUTools;
using Config;

namespace YouKu
{
    public class YouKuPayInfo
    {

        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                // Null data is answered as a parameter error and nothing is written to the
                // database.
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return string.Format("\"status\":\"{0}\", \"desc\":\"{1}\"", "failed", "参数错误");
                }
                ReadPayConfig configInfoPay = new ReadPayConfig();
                #region 签名验证
                if (!VerifyRasData(reqData, "YOUR_PAY_SECRET_KEY", configInfoPay.CallBackUrl))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // No platform order id is passed for the failure record, and the amount is
                    // stored as "0".
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["apporderID"], "",
                                                                     "signature fail", "0");
                    return string.Format("\"status\":\"{0}\", \"desc\":\"{1}\"", "failed", "数字签名错误");
                }
                #endregion
                bool isSuccess = AddMoney(reqData);
                return isSuccess ? string.Format("\"status\":\"{0}\", \"desc\":\"{1}\"", "success", "成功") : string.Format("\"status\":\"{0}\", \"desc\":\"{1}\"", "failed", "储值失败");
            }
            catch (Exception ex)
            {
                // Exceptions, such as a missing field or an order id shorter than five characters,
                // are answered as a storage failure.
                LogManager.WriteException("充值异常：" + ex);
                return string.Format("\"status\":\"{0}\", \"desc\":\"{1}\"", "failed", "储值失败");
            }
        }

        /// <summary>
        /// 增加货币
        /// </summary>
        /// <param name="requstInfo"></param>
        /// <returns></returns>
        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            var configInfo = new ReadConfig();
            //获取游戏订单号
            string tmOrderId = requstInfo["apporderID"];
            // For apporderID "A1200007", the last five characters "00007" parse to 7, so the
            // server id is "7".
            string serverId = Convert.ToString(int.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));
            // The game order id fills both order fields, and price is converted from fen to yuan.
            PayInfo payInfo = new PayInfo
                              {
                                  DiSanFangOrderId = tmOrderId,
                                  Price =MUTools.FenZhuanYuan.Yuan(requstInfo["price"]), 
                                  ServerId = serverId,
                                  TmOrderId = tmOrderId,
                                  Uid = configInfo.PlatformName + requstInfo["uid"]
                              };
            // Only "0" counts as a credited order.
            string returnCode = ExChangeResultManager.VerifyOrder(payInfo);
            if (returnCode == "0")
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
            return false;
        }

        /// <summary>
        /// 验签
        /// </summary>
        /// <param name="reqData"></param>
        /// <param name="key"></param>
        /// <param name="callBackUrl"></param>
        /// <returns></returns>
        private static bool VerifyRasData(IDictionary<string, string> reqData, string key, string callBackUrl)
        {
            // The signed string is shaped like a query URL: the callback URL, then '?', then
            // apporderID, price and uid in that fixed order, with the values left unencoded.
            string params_str = callBackUrl + "?";
            params_str = params_str + "apporderID=" + reqData["apporderID"];
            params_str = params_str + "&price=" + reqData["price"];
            params_str = params_str + "&uid=" + reqData["uid"];

            string waitStr = HmacSign.MakeHmacMd5Sig(params_str, key).ToLower();
            // Both signatures are lowercased, so the case of hex letters does not matter.
            return reqData["sign"].ToLower().Equals(waitStr);
        }
    }
}
