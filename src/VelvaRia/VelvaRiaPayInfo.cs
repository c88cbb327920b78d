/*
 * Handles payment notifications with plain string replies: "0" on success and "1" on any failure.
 * PayVerify checks gameId against config, requires money to be a positive whole number, and
 * verifies an MD5 signature over the form values in key order. AddMoney then settles the order
 * through ExChangeResultManager.VerifyOrder. The configuration object is created once for the type
 * and reused by every request.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Security.Cryptography;
using System.Text;
using Server.Tools;
using Maticsoft.DBUtility;
using System.Web.UI.WebControls;

#endregion

namespace VelvaRia
{
    /// <summary>
    /// 应用充值接口
    /// </summary>
    public class VelvaRiaPayInfo
    {
        #region 安卓IOS平台共用
        /// <summary>
        /// Created once when the type initializes and shared by all requests and methods in this
        /// class.
        /// </summary>
        private static Config.ReadConfig config = new Config.ReadConfig();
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
                    return "1";
                }
                //验证游戏ID
                if (!reqData["gameId"].Equals(config.GameId))
                {
                    LogManager.WriteLog(LogTypes.Pay, "gameId不同：" + reqData["gameId"] + "---" + config.GameId);
                    return "1";
                }

                //验证充值金额
                int intChargeMoney = 0;
                // Only whole numbers parse, so "6.00" leaves 0 and is rejected. AddMoney still
                // passes the original string on.
                int.TryParse(reqData["money"], out intChargeMoney);
                if (intChargeMoney <= 0)
                {
                    LogManager.WriteLog(LogTypes.Pay, "money1<0" + intChargeMoney);
                    return "1";
                }

                //验证签名
                if (!VerifyRasData(reqData, config.SecretKey))
                {
                    LogManager.WriteLog(LogTypes.Pay, "验证失败");
                    return "1";
                }

                //数据准备，请求添加金币
                bool b = AddMoney(reqData);
                return b ? "0" : "1";
            }
            catch (Exception e1)
            {
                LogManager.WriteException("充值异常：" + e1);
                return "1";
            }
        }


        /// <summary>
        /// 数据准备，请求添加金币
        /// </summary>
        /// <param name="requstInfo"></param>
        /// <returns></returns>
        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            string tmOrder = requstInfo["tmskOrderNo"];
            // The server id is the last five characters of the local order number, parsed as an
            // integer: "...00012" becomes "12".
            string serverId = Convert.ToString(int.Parse(tmOrder.Substring(tmOrder.Length - 5, 5)));
            // Uid is the platform name prefix followed by the submitted guid. VerifyOrder may
            // replace it with the stored order's user.
            MUTools.PayInfo tmPayInfo = new MUTools.PayInfo()
            {
                DiSanFangOrderId = requstInfo["orderNo"],
                Price = requstInfo["money"],
                ServerId = serverId,
                TmOrderId = tmOrder,
                Uid = config.PlatformName + requstInfo["guid"]
            };
            string error = ExChangeResultManager.VerifyOrder(tmPayInfo);
            if ("0" == error)
            {
                return true;
            }
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order=" + tmOrder);
            return false;
        }

        /// <summary>
        /// 验证签名
        /// </summary>
        /// <param name="reqData">提交的表单</param>
        /// <returns>验证结果</returns>
        private static bool VerifyRasData(IDictionary<string, string> reqData,string key)
        {
            // Keys are ordered by the default string comparer. Duplicates cannot occur, because
            // the source is already a dictionary.
            SortedDictionary<string, string> sortedData = new SortedDictionary<string, string>();

            foreach (KeyValuePair<string, string> item in reqData)
            {
                sortedData.Add(item.Key, item.Value);
            }
            // The values come from FilterPara's result, in its iteration order, with "sign" and
            // "otherParma" passed as the keys to drop.
            Dictionary<string, string> dictNew = MUTools.Sort.FilterPara(sortedData, "sign", "otherParma");
            StringBuilder sbNew = new StringBuilder();
		    foreach (KeyValuePair<string, string> dictItem in dictNew)
            {
                // Each value is followed by "|" and the key is appended at the end, so values "a"
                // and "b" with key K give "a|b|K".
                sbNew.Append(dictItem.Value + "|");
            }
            sbNew.Append(key);
            //验签
            string strNewSign = MD5Hashing.HashString(sbNew.ToString());
            LogManager.WriteLog(LogTypes.Pay, "reqData[\"sign\"]=" + reqData["sign"]);
            // Both sides are lowercased before comparison, so the letter case of the submitted hex
            // does not matter.
            return SignEquals(reqData["sign"].ToLower(), strNewSign.ToLower());
        }

        /// <summary>
        /// 按固定时间比较签名
        /// </summary>
        private static bool SignEquals(string a, string b)
        {
            // A length mismatch returns at once. Otherwise every character pair is XORed into
            // diff, so any single differing character gives false.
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
