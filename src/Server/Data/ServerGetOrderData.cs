using ProtoBuf;

namespace Server.Data
{
    /// <summary>
    /// 返回给客户端的订单数据
    /// </summary>
    [ProtoContract]
    public class ServerGetOrderData
    {
        // 1 String 订单号
        [ProtoMember(1)]
        public string strExchangeOrder;

        // 2 String 扩展参数
        [ProtoMember(2)]
        public string strExtParam;

        // 3 long 时间
        [ProtoMember(3)]
        public long lTime;

        // 4 String 校验串
        [ProtoMember(4)]
        public string strMD5;
    }

    /// <summary>
    /// 客户端登录信息
    /// </summary>
    public class ClientRequestInfo
    {
        public string strUID;
        public string strSession;
        public string strPF;
    }
}
