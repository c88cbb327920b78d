/*
 * Handles a payment callback by checking an MD5 signature built from the request fields and a
 * configured secret, then credits the order through the shared order check and returns
 * result/message text. A bad signature is recorded against the game order and answered with -1, a
 * refused credit gives -6, and success gives 0. The game order id comes from the userData field,
 * and its last five characters carry the server id.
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
using Config;
using MUTools;
using Server.Tools;

namespace PPS
{
    public class PPsPayInfo
    {
        /// <summary>
        /// 充值验证
        /// </summary>
        /// <param name="reqData">来自pps的请求数据</param>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                // A null request gets its own code, -2, which keeps it apart from -1 for a
                // signature mismatch.
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return string.Format("\"result\":{0},\"message\":\"{1}\"", "-2", "充值数据非法");
                }
                ReadPayConfig payConfig = new ReadPayConfig();
                string key = payConfig.SecretKey;

                if (!ValidSign(reqData, key))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // The failure record keys on userData as the game order and on the platform's
                    // order_id, with the amount stored as "0".
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["userData"], reqData["order_id"],
                                                                     "signature fail", "0");
                    return string.Format("\"result\":{0},\"message\":\"{1}\"", "-1", "充值数据非法");
                }
                bool isSuccess = AddMoney(reqData);
                return isSuccess
                                        ? string.Format("\"result\":{0},\"message\":\"{1}\"", "0", "充值成功")
                                        : string.Format("\"result\":{0},\"message\":\"{1}\"", "-6", "充值数据非法");
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing field or a non-numeric server suffix, maps to
                // -6, the same code as a refused credit.
                LogManager.WriteException("充值异常：" + ex);
                return string.Format("\"result\":{0},\"message\":\"{1}\"", "-6", "充值数据非法");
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
            var tmOrderId = requstInfo["userData"];
            // The last five characters are parsed as an integer to drop leading zeros, so an order
            // ending in "00012" gives server id "12". Orders shorter than five characters throw.
            var serverId = Convert.ToString(int.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            // money is passed on as sent, with no fen-to-yuan conversion, unlike the Vivo and
            // YouKu handlers here.
            var payInfo = new PayInfo
                              {
                                  DiSanFangOrderId = requstInfo["order_id"],
                                  // 充值金额
                                  Price = requstInfo["money"],
                                  // 所在的区id
                                  ServerId = serverId,
                                  // 游戏订单号
                                  TmOrderId = tmOrderId,
                                  // 充值的账号
                                  Uid = configInfo.PlatformName + requstInfo["user_id"]
                              };
            // Only the code "0" counts as success, and any other code is logged with the game
            // order id.
            string returnCode = ExChangeResultManager.VerifyOrder(payInfo);
            if (returnCode == "0")
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
            return false;
        }

        //验证签名
        private static bool ValidSign(IDictionary<string, string> reqData, string key)
        {
            // The fields are joined with no separators in the fixed order user_id, role_id,
            // order_id, money, time, and the key is appended before hashing.
            string order_data = reqData["user_id"];
            order_data += reqData["role_id"];
            order_data += reqData["order_id"];
            order_data += reqData["money"];
            order_data += reqData["time"];
            string _sign = MD5Hashing.HashString(order_data + key).ToLower();
            // Both hashes are lowercased, so the comparison ignores the case of hex letters.
            return _sign.Equals(reqData["sign"].ToLower());
        }
    }
}
