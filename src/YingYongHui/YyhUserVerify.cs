/*
 * Verifies a login ticket: it reads sid from the client's request bytes, posts it with the
 * configured app id and key, and decodes the JSON reply. A status of 0 leads to a nested JSON
 * string under data, whose user_id becomes the returned payload after the allow/reject check. A
 * non-zero status or a rejected user gives the payload for "-1". A missing sid, an empty or
 * unparsable reply, and any exception return null.
 */
using System;
using System.Collections;
using Server.Tools;

/// <summary>
///YyhUserVerify 的摘要说明
/// </summary>
/// 
namespace YingYongHui
{
    public class YyhUserVerify
    {
        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                //获取sid信息
                Hashtable reqDataTable = VerifySIDManager.GetSIDInfo(arrByteData);
                if (reqDataTable == null)
                {
                    //没有获取到sid信息
                    return null;
                }

                string sid = reqDataTable["sid"].ToString();
                // An empty sid stops here before any request is sent; a missing sid key already
                // throws on ToString and ends in null.
                if (string.IsNullOrEmpty(sid))
                {
                    return null;
                }
                
                Config.ReadConfig readConfig = new Config.ReadConfig();
                string allowReject = readConfig.AllowReject;

                string buff = "app_id=" + readConfig.AppId;
                buff += "&ticket=" + sid;
                buff += "&app_key=" + readConfig.AppKey;

                //发送请求到服务器
                string recvBuff = Util.doPost(readConfig.ServerUrl, buff);

                if (string.IsNullOrEmpty(recvBuff))
                {
                    return null;
                }

                // Every non-empty reply is logged before it is parsed.
                LogManager.WriteLog(LogTypes.SidInfo, "[响应结果]" + recvBuff);

                Hashtable rspTable = (Hashtable)MUJson.jsonDecode(recvBuff);
                if (rspTable == null)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败rspTable == null");
                    return null;
                }

                // Convert.ToInt32 turns a missing status into 0, so such a reply passes this check
                // and then throws on the missing data, which ends in null.
                int resCode = Convert.ToInt32(rspTable["status"]);
                if (resCode != 0)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "调用sidInfo接口失败code=" + rspTable["message"]);
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                // data holds JSON as a string, so it is decoded a second time to reach user_id.
                Hashtable subTable = (Hashtable)MUJson.jsonDecode(rspTable["data"].ToString());
                bool isAllow = VerifySIDManager.CheckAllowReject(readConfig.PlatformName + subTable["user_id"], allowReject);
                if (!isAllow)
                {
                    //超限制
                    return VerifySIDManager.GetServerReturnData1("-1");
                }

                return VerifySIDManager.GetServerReturnData1(subTable["user_id"].ToString());
            }
            catch (Exception ex)
            {
                DataHelper.WriteFormatExceptionLog(ex, "出错异常");
                return null;
            }
        }
    }
}
