/*
 * Holds an application-level result as an integer return code and a message. Each is a plain
 * get/set property over its own private field, with no checks and no defaults beyond the type
 * defaults.
 */
namespace MILogin
{
    /// <summary>
    /// 应用层定义返回码
    /// </summary>
    public class SidInfoResponse
    {
        private int nErrCode_;  // 返回码
        private string strErrMsg_; // 返回消息

        /// <summary>
        /// 返回码
        /// </summary>
        public int nErrCode
        {
            get
            {
                return nErrCode_;
            }
            set
            {
                nErrCode_ = value;
            }
        }

        /// <summary>
        /// 返回消息
        /// </summary>
        public string strErrMsg
        {
            get
            {
                return strErrMsg_;
            }
            set
            {
                strErrMsg_ = value;
            }
        }
    }
}
