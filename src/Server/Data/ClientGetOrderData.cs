using System;
using ProtoBuf;
namespace Server.Data
{
    /// <summary>
    /// Tags 1 to 6 must stay unchanged, or data written by the other side will no longer map onto
    /// these fields.
    /// </summary>
    [ProtoContract]
    public class ClientGetOrderData
    {
        //	1 44 平台标识，（如平台没有标识，可以为空）
        [ProtoMember(1)] public string strPlatform;

        // 2 String UserID  用户的平台ID  （保留参数 现在用不到）
        [ProtoMember(2)]
        public string strUserID;

        // 3 String Money  冲多少钱  注意：必须是服务器对应的档位的金额，不然没有对应的道具
        [ProtoMember(3)]
        public string strMoney;

        // 4 int   nServerID  区服ID 
        [ProtoMember(4)]
        public int nServerID;

        // 5 long Time   时间
        [ProtoMember(5)]
        public long lTime;

        // 6 String   strMD5  校验串 
        [ProtoMember(6)]
        public string strMD5;
    }
}
