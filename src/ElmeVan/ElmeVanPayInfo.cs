/*
 * Handles a payment notification. PayVerify rejects null input and checks an MD5 signature built
 * from fixed form fields plus the configured secret. AddMoney then builds a PayInfo and passes it
 * to ExChangeResultManager.VerifyOrder, which records the charge and forwards it. Replies are
 * key/value fragments with no enclosing braces, and state is "1" only when VerifyOrder returns
 * "0". Any exception, including one thrown by a missing form key, is logged and returned as a
 * state "0" failure.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;
using System.Security.Cryptography;

namespace ElmeVan
{
    /// <summary>
    /// 应用充值接口
    /// </summary>
    public class ElmeVanPayInfo
    {
        #region 安卓IOS平台共用

        /// <summary>
        /// 验证充值请求
        /// </summary>
        /// <param name="reqData">玩家提交的表单</param>
        /// <returns>请求结果</returns>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    // Every reply has the same three keys, state, data and msg, and data is always
                    // the literal null text.
                    return "\"state\":\"" + "0" + "\", \"data\":\"" + "null" + "\",\"msg\":\"" + "缺少参数" + "\"";
                }
                //验证签名
                Config.ReadPayConfig config = new Config.ReadPayConfig();
                string appKey = config.SecretKey;
                if (!VerifyRasData(reqData, appKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // The failed attempt is written to the order row named by doid: plat_order_no
                    // is set to oid, state to "signature fail" and amount to "0". Both keys
                    // already exist at this point, because VerifyRasData has read them.
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["doid"], reqData["oid"], "signature fail", "0");
                    return "\"state\":\"" + "0" + "\", \"data\":\"" + "null" + "\",\"msg\":\"" + "签名错误" + "\"";
                }

                //数据准备，请求添加金币
                bool b = AddMoney(reqData);
                // Only VerifyOrder returning "0" counts as success.
                return b ? "\"state\":\"" + "1" + "\", \"data\":\"" + "null" + "\",\"msg\":\"" + "成功" + "\"" : "\"state\":\"" + "0" + "\", \"data\":\"" + "null" + "\",\"msg\":\"" + "失败" + "\"";
            }
            catch (Exception e1)
            {
                LogManager.WriteException("充值异常：" + e1);
                return "\"state\":\"" + "0" + "\", \"data\":\"" + "null" + "\",\"msg\":\"" + "失败" + "\"";
            }
        }


        /// <summary>
        /// 数据准备，请求添加金币
        /// </summary>
        /// <param name="requstInfo"></param>
        /// <returns></returns>
        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            Config.ReadConfig config = new Config.ReadConfig();
            string tmOrder = requstInfo["doid"];
            // The server id is the last five characters of doid, parsed as an integer, so leading
            // zeros drop: "...00012" becomes "12". A doid shorter than five characters throws, and
            // PayVerify's catch handles it.
            string serverId = Convert.ToString(int.Parse(tmOrder.Substring(tmOrder.Length - 5, 5)));
            // Uid is the platform name prefix followed by the submitted uid. VerifyOrder may
            // replace it with the stored order's user.
            MUTools.PayInfo tmPayInfo = new MUTools.PayInfo()
            {
                DiSanFangOrderId = requstInfo["oid"],
                Price = requstInfo["money"],
                ServerId = serverId,
                TmOrderId = tmOrder,
                Uid = config.PlatformName + requstInfo["uid"]
            };
            string error = ExChangeResultManager.VerifyOrder(tmPayInfo);
            // VerifyOrder also returns "0" when the order is already finished under the same
            // platform order. A repeated notification therefore reports success without charging
            // again.
            if ("0" == error)
            {
                return true;
            }
            else
            {
                LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrder);
                return false;
            }
        }

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="reqData">提交的表单</param>
        /// <returns>验证结果</returns>
        private static bool VerifyRasData(IDictionary<string, string> reqData, string appKey)
        {
            // The signed text joins time, the secret key, oid, doid, dsid, uid, money and coin in
            // exactly this order, with no separators. The sender must build it the same way.
            string baseString = reqData["time"];
            baseString += appKey;
            baseString += reqData["oid"];
            baseString += reqData["doid"];
            baseString += reqData["dsid"];
            baseString += reqData["uid"];
            baseString += reqData["money"];
            baseString += reqData["coin"];
            string newSign = MD5Hashing.HashString(baseString).ToLower();
            // Both sides are lowercased, so the letter case of the submitted hex does not matter.
            bool ret = SignEquals(newSign, reqData["sign"].ToLower());
            if(!ret)
            {
                LogManager.WriteLog(LogTypes.Pay, "验证失败：sign" + reqData["sign"]);
            }
            return ret;
        }

        /// <summary>
        /// 按固定时间比较签名
        /// </summary>
        private static bool SignEquals(string a, string b)
        {
            // A length mismatch returns at once. Otherwise every character pair is XORed into
            // diff. For example, "ab" against "ac" gives 'b'^'c' = 1, so the result is false, and
            // the loop's duration does not depend on where the first difference is.
            if (a.Length != b.Length)
            {
                return false;
            }
            int diff = 0;
            for (int i = 0; i < a.Length; i++)
            {
                diff |= a[i] ^ b[i];
            }
            return diff == 0;
        }

        #endregion
    }
}
