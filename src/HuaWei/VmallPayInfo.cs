using System;
using System.Collections.Generic;
using MUTools;

namespace HuaWei
{
    /// <summary>
    ///VmallPayInfo 的摘要说明
    /// </summary>
    public class VmallPayInfo
    {

        /// <summary>
        /// 验证请求数据，并进行处理。
        /// </summary>
        /// <param name="reqData">请求参数Map。</param>
        /// <returns>处理结果，“0”表示成功。</returns>
        public static string PayVerify(IDictionary<string, string> reqData)
        {
            try
            {
                // 1. 解析请求数据
                if (reqData == null)
                {
                    Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Pay, "reqData==null");
                    return "-1";
                }

                // 2.检查充值是否成功
                //	0	交易成功
                //	-1	签名失败
                //	-2	验证失败
                //	-3	服务未开通/已到期
                //	-20	重复的请求
                //	-5	充值失败，请重试
                if (!reqData["result"].Equals("0"))
                {
                    Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Pay, "充值验证失败：returnCode!=0");
                    return "-1"; // "0"表示处理成功； 其它表示处理失败，华为V+会重发通知。if 处理失败，华为V+服务器端会稍后重发通知
                }


                // 3. 验证数据完整性
                Config.ReadPayConfig config = new Config.ReadPayConfig();
                string cBaseString = BaseString(reqData);
                string sign = reqData["sign"];
                string publicKey = config.PublicKey;
                if (!Server.Tools.RSAHW.verifySignature(cBaseString, sign, publicKey))
                {
                    Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Pay, "充值验证失败：cBaseString=" + cBaseString);
                    ExChangeResultManager.SaveResultChargeServerToDB(reqData["requestId"], reqData["orderId"], "signature fail", "0");
                    return "-1";
                }

                // 当以下资料匹配后，视为本次充值有效。加币。
                bool adddflag = AddMoney(reqData);

                // "0"表示处理成功； 其它表示处理失败，华为V+会重发通知。if 处理失败，华为V+服务器端会稍后重发通知
                return adddflag ? "0" : "-1";
            }
            catch (Exception e)
            {
                Server.Tools.LogManager.WriteException("充值异常：" + e);
                return "-1"; // "0"表示处理成功； 其它表示处理失败，华为V+会重发通知。if 处理失败，华为V+服务器端会稍后重发通知
            }
        }

        /// <summary>
        /// 添加钻石。
        /// </summary>
        /// <param name="requstInfo">充值信息。</param>
        /// <returns>是否有效加币。</returns>
        private static bool AddMoney(IDictionary<string, string> requstInfo)
        {
            String cpOrder = requstInfo["requestId"];
            string serverid =  Convert.ToString(int.Parse( cpOrder.Substring(cpOrder.Length-5,5)));
            PayInfo pInfo = new PayInfo
            {
                DiSanFangOrderId = requstInfo["orderId"],
                Price = requstInfo["amount"],
                ServerId = serverid,
                TmOrderId = cpOrder,
                Uid = "",
            };
            string error = ExChangeResultManager.VerifyOrder(pInfo);
            if ("0" == error) return true;
           
            Server.Tools.LogManager.WriteLog(Server.Tools.LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order="+cpOrder);
            return false;
        }

        /// <summary>
        /// 对请求参数按参数名升序排序，参数值按参数名的排序拼接，生成源数据。
        /// 有关rsa验签的baseString拼接方式。
        /// 如果参数含有中文，需要用UTF-8编码格式进行urlencode。
        /// 如果参数里有字符型，需要区分大小写。
        /// </summary>
        /// <param name="reqData">请求参数Map。</param>
        /// <returns>拼接好的源数据。</returns>
        private static string BaseString(IDictionary<string, string> reqData)
        {
            SortedDictionary<string, string> sParaTemp = new SortedDictionary<string, string>();
            foreach (KeyValuePair<string, string> kvp in reqData)
            {
                sParaTemp.Add(kvp.Key, kvp.Value);
            }

            Dictionary<string, string> sPara = MUTools.Sort.FilterParaIsNullOrEmpty(sParaTemp, "sign");
            return MUTools.Sort.ConCatStr(sPara);
        }
    }
}
