/*
 * Handles a payment notification. PayVerify checks these in order: PayStatus is "1", AppId matches
 * the config, Act is "1", and the MD5 signature from VerifyRasData is valid; only then does
 * AddMoney submit the order. Each reply is an ErrorCode/ErrorDesc pair, with "1" for success and
 * "0" for every failure, including exceptions such as a missing key.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;
using MUTools;
using Config;

namespace SynoLio
{
    public class WNPayInfo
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
                    return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
                }
                // Equals is an exact, case-sensitive match, so only the literal "1" passes; a
                // missing key throws and is caught below.
                if (!reqData["PayStatus"].Equals("1"))
                {
                    LogManager.WriteLog(LogTypes.Pay, "status=" + reqData["PayStatus"]);
                    return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");


                }
                var readConfig = new ReadConfig();

                if (!reqData["AppId"].Equals(readConfig.AppId))
                {
                    LogManager.WriteLog(LogTypes.Pay, "AppId不同reqData[\"AppId\"]" + reqData["AppId"] + "===config.PayAppId=" + readConfig.AppId);
                    return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
                }

                if (!reqData["Act"].Equals("1"))
                {
                    LogManager.WriteLog(LogTypes.Pay, "Act!=1" + reqData["Act"]);
                    return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
                }
                var payAppKey = readConfig.SecretKey;
                if (!VerifyRasData(reqData, payAppKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // A failed signature is recorded against the game order id and the platform's
                    // consume id.
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["CooOrderSerial"], reqData["ConsumeStreamId"], "signature fail", "0");
                    return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
                }

                bool bRet = AddMoney(reqData);
                return bRet ? string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "1", "成功") : string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return string.Format("\"ErrorCode\":\"{0}\",\"ErrorDesc\":\"{1}\"", "0", "接收失败");
            }
        }

        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            var readConfig = new ReadConfig();
            string tmOrderId = requstInfo["CooOrderSerial"];
            // The server id is the last five characters of CooOrderSerial as an int, so "...00007"
            // gives "7"; a short or non-numeric id throws and is caught by PayVerify.
            string serviceId = Convert.ToString(Int32.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));

            // The price recorded is OriginalMoney, not OrderMoney, and the uid is prefixed with
            // the platform name.
            PayInfo payInfo = new PayInfo()
            {
                DiSanFangOrderId = requstInfo["ConsumeStreamId"],
                Price = requstInfo["OriginalMoney"],
                ServerId = serviceId,
                TmOrderId = tmOrderId,
                Uid = readConfig.PlatformName + requstInfo["Uin"]
            };
            string msg = ExChangeResultManager.VerifyOrder(payInfo);
            // Any reply other than "0" is logged and treated as a failure.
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
        private static bool VerifyRasData(IDictionary<string, string> reqData, string appKey)
        {
            //拼接字符串
            String baseString = reqData["AppId"];
            // Fields are joined with no separators in this fixed order, so the sender must sign
            // the same order; a missing field throws.
            baseString += reqData["Act"];
            baseString += reqData["ProductName"];
            baseString += reqData["ConsumeStreamId"];
            baseString += reqData["CooOrderSerial"];
            baseString += reqData["Uin"];       //+uid
            baseString += reqData["GoodsId"];
            baseString += reqData["GoodsInfo"];
            baseString += reqData["GoodsCount"];
            baseString += reqData["OriginalMoney"];
            baseString += reqData["OrderMoney"];
            baseString += reqData["Note"];
            baseString += reqData["PayStatus"];
            // CreateTime is parsed with Convert.ToDateTime, which uses the current culture, and
            // reformatted as yyyy-MM-dd HH:mm:ss before signing. Text that cannot be parsed
            // throws.
            baseString += string.Format("{0:yyyy-MM-dd HH:mm:ss}", Convert.ToDateTime(reqData["CreateTime"]));
            // The string is saved before the key is appended, so the failure log below never shows
            // the key.
            string signedFields = baseString;
            baseString += appKey;
            //进行MD5加密验证验证
            var newSign = MD5Hashing.HashString(baseString).ToLower();
            // Both signatures are lower-cased, so the comparison ignores case.
            bool bRet = newSign.Equals(reqData["Sign"].ToLower());
            if (!bRet)
            {
                LogManager.WriteLog(LogTypes.Pay, "验证失败：newSign=" + newSign + "===sign" + reqData["Sign"] + "===baseString=" + signedFields);
            }
            return bRet;
        }
    }
}
