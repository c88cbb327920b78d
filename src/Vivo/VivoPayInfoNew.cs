/*
 * Handles a Vivo payment callback and answers with an HTTP-style status string. It first requires
 * tradeStatus "0000", then rebuilds the signature from every request field except signature and
 * signMethod. Only after that does it credit the order through the shared order check. Amounts
 * arrive in fen and are converted to yuan both when a signature failure is recorded and when the
 * order is credited.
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

namespace Vivo
{
    public class VivoPayInfoNew
    {
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                // The codes are 400 for no data, 401 for a trade that did not succeed, 403 for a
                // bad signature, 200 for a credited order, and 500 for a refused credit or an
                // exception.
                if (reqData == null)
                {
                    LogManager.WriteLog(LogTypes.Pay, "reqData==null");
                    return "400";
                }
                var returncode = reqData["tradeStatus"];
                // Callbacks for unsuccessful trades are rejected before any signature check or
                // database write.
                if (!returncode.Equals("0000"))
                {
                    LogManager.WriteLog(LogTypes.Pay, "返回错误代码:" + returncode);
                    return "401";
                }
                var payConfig = new Config.ReadPayConfig();

                var key = payConfig.SecretKey;
                if (!VerifyRasData(reqData, key))
                {
                    LogManager.WriteLog(LogTypes.Pay, "充值验证失败");
                    // The failure record stores the game order number, the platform order number
                    // and the converted amount.
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["cpOrderNumber"], reqData["orderNumber"],
                                                                     "signature fail",
                                                                     MUTools.FenZhuanYuan.Yuan(reqData["orderAmount"]));
                    return "403";
                }

                var isSuccess = AddMoney(reqData);
                return isSuccess ? "200" : "500";
            }
            catch (Exception ex)
            {
                LogManager.WriteException("充值异常：" + ex);
                return "500";
            }
        }

        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            //获取游戏订单号                
            var tmOrderId = requstInfo["cpOrderNumber"];
            // The server id is the integer value of the last five characters, so an order ending
            // in "00305" gives "305"; shorter order numbers throw and produce 500.
            var serverId = Convert.ToString(int.Parse(tmOrderId.Substring(tmOrderId.Length - 5, 5)));
            var configInfo = new Config.ReadConfig();
            var uid = configInfo.PlatformName + requstInfo["uid"];
            var actOrderId = requstInfo["orderNumber"];
            var payInfo = new MUTools.PayInfo
                              {
                                  DiSanFangOrderId = actOrderId,
                                  // 充值金额
                                  Price = MUTools.FenZhuanYuan.Yuan(requstInfo["orderAmount"]),
                                  // 所在的区id
                                  ServerId = serverId,
                                  // 游戏订单号
                                  TmOrderId = tmOrderId,
                                  // 充值的账号
                                  Uid = uid
                              };
            var returnCode = ExChangeResultManager.VerifyOrder(payInfo);
            if (returnCode == "0")
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrderId);
            return false;
        }

        private static bool VerifyRasData(IDictionary<string, string> reqData, string key)
        {
            // Copying into a SortedDictionary puts the keys in the default string comparer's order
            // before they are joined, so the signed string does not depend on the order in which
            // fields arrived.
            var treeMap = new SortedDictionary<string, string>();

            foreach (var item in reqData)
            {
                treeMap.Add(item.Key, item.Value);
            }
            //去掉signature 与 signMethod后重新组合待签名字符串 
            var filtered = MUTools.Sort.FilterPara(treeMap, "signature", "signMethod");

            var baseString = MUTools.Sort.ConCatStr(filtered);

            // The key is hashed on its own and lowercased, appended after '&', and then the whole
            // string is hashed again.
            var waitStr = baseString + "&" + MD5Hashing.HashString(key).ToLower();
            waitStr = MD5Hashing.HashString(waitStr);
            // The received signature is lowercased before it is compared with the computed hash.
            return reqData["signature"].ToLower().Equals(waitStr);
        }
    }
}
