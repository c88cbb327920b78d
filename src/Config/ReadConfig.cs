/*
 * Exposes settings from the site's appSettings as read-only string properties. Every getter looks
 * its key up again on each access, and this class caches nothing. A key that is not present comes
 * back as null. ReadPayConfig adds the payment keys through the same protected lookup.
 */
using System.Configuration;

namespace Config
{
    /// <summary>
    /// 渠道配置(Web.config appSettings)
    /// </summary>
    public class ReadConfig
    {
        /// <summary>
        /// This is protected and static so that subclasses such as ReadPayConfig can add settings
        /// by key name without holding an instance.
        /// </summary>
        protected static string Read(string key)
        {
            return ConfigurationManager.AppSettings[key];
        }

        public string PlatformName { get { return Read("PlatformName"); } }
        public string PlatformId { get { return Read("PlatformID"); } }
        public string AppId { get { return Read("AppId"); } }
        public string AppKey { get { return Read("appKey"); } }
        public string SecretKey { get { return Read("SecretKey"); } }
        public string GameId { get { return Read("GameId"); } }
        public string ChannelId { get { return Read("ChannelId"); } }
        public string ServerUrl { get { return Read("ServerUrl"); } }
        public string PayUrl { get { return Read("PayUrl"); } }
        public string GetBalanceUrl { get { return Read("GetBalanceUrl"); } }
        public string CallBackUrl { get { return Read("CallBackUrl"); } }
        /// <summary>
        /// If this value is passed to VerifySIDManager.CheckAllowReject, a null or empty setting
        /// lets every account in.
        /// </summary>
        public string AllowReject { get { return Read("allow_reject"); } }
        public string MyIP { get { return Read("MyIP"); } }
    }

    /// <summary>
    /// 渠道支付配置(Web.config appSettings)
    /// </summary>
    public class ReadPayConfig : ReadConfig
    {
        public string PublicKey { get { return Read("PublicKey"); } }
        public string PayAppKey { get { return Read("PayAppKey"); } }
        public string PrivateKey { get { return Read("PrivateKey"); } }
    }
}
