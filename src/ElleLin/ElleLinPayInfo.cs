/*
 * Verifies a payment callback and credits the matching game order. PayVerify reads the secret key
 * from config and passes it to VerifyRasData. VerifyRasData rebuilds an MD5 signature from fixed
 * request fields plus that key and compares it with "sign". Only on a match does AddMoney build a
 * PayInfo and hand it to ExChangeResultManager.VerifyOrder. PayVerify replies with the text
 * "SUCCESS" or "FAIL", and any exception, such as a missing request key or a malformed order id,
 * is logged and answered with "FAIL".
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;
using MUTools;

namespace ElleLin
{
    /// <summary>
    /// 游戏充值逻辑数据实现
    /// </summary>
    public class ElleLinPayInfo
    {
        /// <summary>
        /// 充值服务器确认
        /// </summary>
        /// <returns></returns>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return "FAIL";
                }
                #region 数据型验证
                var config = new Config.ReadPayConfig();

                var secretKey = config.SecretKey;

                //签名验证
                var isSuccess = VerifyRasData(reqData, secretKey);

                // A signature mismatch is stored against the platform order id, with an empty
                // second id and status "0", before the reply.
                if (!isSuccess)
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    //保存支付失败信息到数据库
                    ExChangeResultManager.SaveResultChargeServerToDB
                        (
                        reqData["orderID"],
                        string.Empty,
                        "signature fail",
                        "0"
                        );
                    return "FAIL";
                }

                // The order is credited only after the signature check has passed.
                var resultState = AddMoney(reqData);

                #endregion

                return resultState ? "SUCCESS" : "FAIL";
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "FAIL";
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
            string tmOrderId = requstInfo["extern"];
            // The last five characters of the game order id hold the server number, and parsing
            // then reprinting strips leading zeros, so "...00012" gives "12". An id shorter than
            // five characters, or with non-digits there, throws, and PayVerify turns that into
            // "FAIL".
            var serverId = Convert.ToString(Int32.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));
            //充值流程
            var tmPayInfo = new PayInfo
                {
                    DiSanFangOrderId = requstInfo["orderID"],//平台唯一订单号
                    Price = requstInfo["money"],
                    ServerId = serverId,//区号
                    TmOrderId = tmOrderId,//玩家下订单时候的订单号
                    Uid = config2.PlatformName + requstInfo["uid"],
                };
            var str = ExChangeResultManager.VerifyOrder(tmPayInfo);
            // Only the exact reply "0" from VerifyOrder counts as credited, and any other reply is
            // logged with the game order id.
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
        /// 签名验证
        /// </summary>
        /// <param name="reqData">支付数据</param>
        /// <param name="key">密钥</param>
        /// <returns></returns>
        private static bool VerifyRasData(IDictionary<string, string> reqData, string key)
        {
            //appkey,订单id,产品名称,产品描述,产品ID,金额,用户ID,透传参数,密钥
            var baseString = reqData["appkey"];
            baseString += reqData["orderID"];
            // Product name and description are URL-decoded before hashing while the other fields
            // are used as received, so the platform's signature must cover the decoded text.
            baseString += HttpUtility.UrlDecode(reqData["productName"]);
            baseString += HttpUtility.UrlDecode(reqData["productDesc"]);
            baseString += reqData["productID"];
            baseString += reqData["money"];
            baseString += reqData["uid"];
            baseString += reqData["extern"];
            // The key goes last, after the eight request fields in this fixed order.
            baseString += key;

            var lowerHash = MD5Hashing.HashString(baseString).ToLower();
            // Both sides are lowered, so the comparison ignores the case of hex letters.
            return lowerHash.Equals(reqData["sign"].ToLower());
        }
    }
}
