/*
 * Verifies a payment notification and credits the order. PayVerify strips the transdata= and sign=
 * prefixes, parses the transaction JSON, checks its RSA signature against the configured public
 * key, and records signature failures. Orders with result 0 go to AddMoney. Only an order accepted
 * by VerifyOrder yields "SUCCESS"; all other paths, exceptions included, yield "FAILURE".
 */
using System;
using System.Collections.Generic;
using Server.Tools;
using MUTools;
using Vellavan;

using System.Collections;
using System.Security.Cryptography.X509Certificates; 
public class KupaiPayInfo
{
    public static string PayVerify(IDictionary<string, string> returnData)
    {
        try
        {
            if (returnData == null)
                return "FAILURE";

            string tdata = returnData["transdata"].Replace("transdata=", "");
            string sign = returnData["sign"].Replace("sign=", "").Trim(); //带base64的字符串

            var payConfig = new Config.ReadPayConfig();
            string _库拍公钥 = payConfig.PublicKey;

            Hashtable dtable = (Hashtable)MUJson.jsonDecode(tdata);

            //检验数字签名
            if (!RSAUtils.validSign(tdata, sign, _库拍公钥))
            {
                LogManager.WriteLog(LogTypes.Pay, "充值验证失败：transdata=" + tdata);
                // The failure is recorded only when the JSON parsed, because the order keys come
                // from it.
                if (dtable != null)
                    ExChangeResultManager.SaveResultChargeServerToDB(dtable["exorderno"].ToString(), dtable["transid"].ToString(), "signature fail", "0");
                return "FAILURE";
            }
            if (int.Parse(dtable["result"].ToString()) != 0)
            {
                return "FAILURE";
            }
            bool ret = AddMoney(dtable);
            return ret ? "SUCCESS" : "FAILURE";
        }
        catch (Exception err)
        {
            LogManager.WriteException("充值异常：" + err);
            return "FAILURE"; //充值异常
        }
    }
    private static bool AddMoney(Hashtable requstInfo)
    {
        string custominfo = requstInfo["exorderno"].ToString();
        // The last five characters of exorderno are the zero-padded server ID at the end of the
        // order number; int.Parse drops the leading zeros, so 00012 gives "12".
        string serverid = Convert.ToString(int.Parse(custominfo.Substring(custominfo.Length - 5, 5)));
        // The user ID comes from cpprivate, and the money field goes through FenZhuanYuan.Yuan
        // before VerifyOrder checks the order.
        MUTools.PayInfo info = new PayInfo
        {
            DiSanFangOrderId = requstInfo["transid"].ToString(),
            Price = MUTools.FenZhuanYuan.Yuan(requstInfo["money"].ToString()),
            ServerId = serverid,
            TmOrderId = custominfo,
            Uid = requstInfo["cpprivate"].ToString()
        };
        string err = ExChangeResultManager.VerifyOrder(info);
        if ("0" == err)
        {
            return true;
        }
        else
        {
            LogManager.WriteLog(LogTypes.Pay, "ExChangeResultManager.VerifyOrder  error order="+custominfo);
            return false; 
        }
    }

}
