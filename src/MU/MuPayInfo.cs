/*
 * Handles a payment callback in three gates: an MD5 signature over the secret key followed by a
 * sorted join of all request values, then a gateway_flag that must equal "success", and only then
 * AddMoney, which credits through ExChangeResultManager.VerifyOrder. BaseString builds the signed
 * text with the help of SortString, an in-place bubble sort. Replies are "ok" or "failed", and any
 * exception is logged and answered with "failed".
 */
using System;
using System.Collections.Generic;
using Server.Tools;
using MUTools;

namespace MU
{
    /// <summary>
    /// mu框架充值逻辑数据实现
    /// </summary>
    public class MuPayInfo
    {
        /// <summary>
        /// 充值服务器确认
        /// </summary>
        /// <param name="reqData">请求数据</param>
        /// <returns></returns>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return "failed";
                }
                var config = new Config.ReadConfig();
                var secretKey = config.SecretKey;//密钥

                var sourceStr = BaseString(reqData);
                // BaseString returns empty only when every value is empty or skipped, for example
                // when a request holds just "sign". Such a request is rejected before any hashing.
                if (string.IsNullOrEmpty(sourceStr))
                {
                    LogManager.WriteLog(LogTypes.Pay, "string.IsNullOrEmpty(source)");
                    return "failed";
                }
                // Here the secret key is placed before the value string.
                var newSign = MD5Hashing.HashString(secretKey + sourceStr);
                if (!newSign.ToLower().Equals(reqData["sign"].ToLower()))
                {
                    LogManager.WriteLog(LogTypes.Pay, "sign is err-newSign:" + newSign + "===sign:" + reqData["sign"]);
                    return "failed";
                }

                // The flag is checked only after the signature passes, so an unsigned request
                // never reaches the database write below.
                if (!reqData["gateway_flag"].Equals("success"))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    //保存支付失败信息到数据库
                    ExChangeResultManager.SaveResultChargeServerToDB
                        (
                        reqData["app_order_id"],
                        reqData["order_id"],
                        "signature fail",
                        "0"
                        );
                    return "failed";
                }

                var isSuccess = AddMoney(reqData);
                return isSuccess ? "ok" : "failed";
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "failed";
            }
        }
        /// <summary>
        /// 增加用户充值金额
        /// </summary>
        /// <param name="requstInfo">请求信息</param>
        /// <returns>【成功、失败】</returns>
        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            var config2 = new Config.ReadConfig();
            string tmOrderId = requstInfo["app_order_id"];
            // Same rule as the other handler: the last five digits give the server number,
            // "...00012" becomes "12", and a bad id throws into the catch.
            var serverId = Convert.ToString(Int32.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            // An empty open_uid leaves Uid empty rather than producing a bare platform-name
            // prefix.
            var uid = string.IsNullOrEmpty(requstInfo["open_uid"])
                ? string.Empty
                : config2.PlatformName + requstInfo["open_uid"];
            //充值流程
            var tmPayInfo = new PayInfo
            {
                DiSanFangOrderId = requstInfo["order_id"],//平台唯一订单号
                Price = requstInfo["amount"],
                ServerId = serverId,//区号
                TmOrderId = tmOrderId,//玩家下订单时候的订单号
                Uid = uid,//游戏角色id
            };
            var str = ExChangeResultManager.VerifyOrder(tmPayInfo);
            // Only the exact reply "0" counts as credited.
            if ("0" == str)
            {
                return true;
            }
            else
            {
                LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
                return false;
            }
        }
        /// <summary>
        /// 按字符拼接
        /// </summary>
        /// <param name="redata"></param>
        /// <returns></returns>
        private static string BaseString(IDictionary<string, string> redata)
        {
            // There is one slot per entry, so skipped entries still fill a slot with an empty
            // string. Empty strings sort first and add nothing to the join.
            var stringArr = new string[redata.Count];
            var count = 0;
            var gateway_flag_failed = string.Empty;
            foreach (var entry in redata)
            {
                if (entry.Key.Equals("sign"))
                {
                    stringArr[count] = string.Empty;
                    count++;
                    continue;
                }
                else if (entry.Value.Equals("-2"))
                {
                    gateway_flag_failed = "-2";
                    stringArr[count] = string.Empty;
                    count++;
                    continue;
                }
                stringArr[count] = entry.Value;
                count++;
            }
            // Only values are sorted, never keys. String.CompareTo uses the current culture, so
            // the signed order follows culture rules rather than raw character codes.
            var stringvar = SortString(stringArr, true);
            var source = string.Empty;
            // Here count equals redata.Count, because every branch of the loop advanced it.
            for (var index = 0; index < count; index++)
            {
                source += stringvar[index];
            }
            return gateway_flag_failed + source;
        }
        /// <summary>
        /// 按字符串排序
        /// </summary>
        /// <param name="list"></param>
        /// <param name="asc"></param>
        /// <returns></returns>
        private static string[] SortString(string[] list, bool asc)
        {
            // Each ascending pass carries the largest remaining value to the end, so pass p only
            // checks the first length - p slots. A pass with no swaps ends the loop early, and
            // arrays of zero or one element come back untouched.
            var pass = 1;
            var sorted = false;
            var length = list.Length;
            while (pass < length && !sorted)
            {
                sorted = true;
                for (var index = 0; index < length - pass; index++)
                {
                    var comparison = list[index].CompareTo(list[index + 1]);
                    // A pair is left alone when it is already in order: comparison <= 0 when
                    // ascending, >= 0 when descending. Equal values are never swapped, so the sort
                    // is stable.
                    if ((!asc || comparison <= 0) && (asc || comparison >= 0))
                    {
                        continue;
                    }
                    sorted = false;
                    var swap = list[index];
                    list[index] = list[index + 1];
                    list[index + 1] = swap;
                }
                pass++;
            }
            // The caller's array is sorted in place and the same instance is returned.
            return list;
        }
    }
}
