/*
 * Checks a client login against the OpenApiV3 user-info call and builds the byte reply.
 * LoginVerify reads openid, openkey and pf from the table VerifySIDManager.GetSIDInfo decodes,
 * then sets up the SDK with the configured game ID, app key and server name. It calls GetUserInfo.
 * On success, GetServerReturnData1 packs the user ID, or "-1" when CheckAllowReject refuses it. An
 * API error packs "-1", and exceptions are logged and give null.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using Server.Tools;
using Server.Data;
using Config;

namespace QQ
{
    public class QQVerify
    {
        /// <summary>
        /// Adds the configured MyIP as userip next to the login values and returns the SDK result
        /// unchanged.
        /// </summary>
        private static RstArray GetUserInfo(OpenApiV3 sdk, string openid, string openkey,string pf)
        {
            Config.ReadConfig objReadConfig = new Config.ReadConfig();

            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("openid", openid);
            param.Add("openkey", openkey);
            param.Add("pf", pf);
            param.Add("userip", objReadConfig.MyIP);

            string script_name = @"/v3/user/get_info";
            return sdk.Api(script_name, param);
        }

        /// <summary>
        /// 这一部分完全用不到
        /// </summary>
        private static RstArray AddWeiboPic(OpenApiV3 sdk, string openid, string openkey, string pf)
        {
            Dictionary<string, string> param = new Dictionary<string, string>();
            param.Add("openid", openid);
 		    param.Add("openkey", openkey);
 		    param.Add("pf", "tapp");
            param.Add("userip", "203.0.113.30");
 		    param.Add("content", "图片描述。。@xxx");  

            string strPicKey = "pic";
            // The picture is read from picture.jpg in the application base directory.
            string strFilePath = System.AppDomain.CurrentDomain.BaseDirectory + @"picture.jpg";  

            string script_name = @"/v3/t/add_pic_t";
            return sdk.ApiWithFile(script_name, param, strPicKey, strFilePath);
        }

        #region 版本验证

        public static byte[] LoginVerify(byte[] arrByteData)
        {
            try
            {
                Hashtable returnGetSidInfo = VerifySIDManager.GetSIDInfo(arrByteData);
                // A null table from GetSIDInfo ends the check before any SDK call.
                if (returnGetSidInfo == null)
                {
                    return null;
                }

                //数据按顺序  openid, openkey, pf
                ClientRequestInfo clientRequestInfo = new ClientRequestInfo();
                clientRequestInfo.strUID = returnGetSidInfo["openid"].ToString();
                clientRequestInfo.strSession = returnGetSidInfo["openkey"].ToString();
                clientRequestInfo.strPF = returnGetSidInfo["pf"].ToString();

                Config.ReadConfig objReadConfig = new Config.ReadConfig();

                string serverName = objReadConfig.ServerUrl;
                string strAppId = objReadConfig.GameId;
                string strAppKey = objReadConfig.AppKey;

                // int.Parse throws on a non-numeric GameId, which the catch below turns into null.
                OpenApiV3 sdk = new OpenApiV3(int.Parse(strAppId), strAppKey);
                sdk.SetServerName(serverName);

                RstArray ret = GetUserInfo(sdk, clientRequestInfo.strUID, clientRequestInfo.strSession, clientRequestInfo.strPF); //GetUserInfo
                byte[] arrServerData = null;
                if (ret.Ret == 0)
                {
                    string uid = clientRequestInfo.strUID;
                    string allowReject = objReadConfig.AllowReject;
                    // The allow/reject check uses the platform name followed by the user ID, while
                    // the reply carries the bare ID.
                    bool isAllow = VerifySIDManager.CheckAllowReject(objReadConfig.PlatformName + uid, allowReject);
                    return isAllow ? VerifySIDManager.GetServerReturnData1(uid): VerifySIDManager.GetServerReturnData1("-1");
                }
                else
                {

                    arrServerData = VerifySIDManager.GetServerReturnData1("-1");
                    // Null is returned here only when packing "-1" itself yields null.
                    if (arrServerData != null)
                    {
                        return arrServerData;
                    }
                }
                return null;
            }
            catch (Exception e)
            {
                LogManager.WriteLog(LogTypes.SidInfo,e.Message);
                return null;
            }
        }

        #endregion
    }
}
