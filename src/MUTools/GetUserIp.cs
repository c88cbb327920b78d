/*
 * Supplies the client and host addresses and a per-network login throttle. AllowLogin keys a
 * shared dictionary by the first three octets of the caller's IPv4 address, so all hosts in one
 * /24 share a counter. Each entry holds a hit count and the second at which its current window
 * started. Every read and write of the dictionary happens under the static lock, and any parse
 * error is logged and the login is allowed.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Server.Tools;

namespace MUTools
{
    public class IPInfo
    {
        public long nCount;//访问的次数
        public long lTime; //时间戳
    }

    public class GetUserIp
    {
        public static object Mutex = new object();
        /// <summary>
        /// This class adds entries per /24 and only resets them, never removes them, so the
        /// dictionary grows with the number of distinct networks seen.
        /// </summary>
        public static Dictionary<long, IPInfo> DictIpInfo = new Dictionary<long, IPInfo>();

        public static string GetRealIp()
        {
            return System.Web.HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"];
        }

        public static string GetLocalIp()
        {
            return System.Net.Dns.Resolve(System.Net.Dns.GetHostName()).AddressList[0].ToString();
        }

        public static bool AllowLogin()
        {
            lock (Mutex)
            {
                string ip = GetRealIp();
                string[] arrIp = ip.Split('.');

                try
                {
                    // Packs the first three octets into one key: 192.168.1.x gives
                    // (192<<16)+(168<<8)+1 = 12625921. Input that is not dotted numeric text with
                    // at least three parts throws and falls to the catch.
                    long ip24 = Convert.ToInt64(arrIp[0]) << 16;
                    ip24 += Convert.ToInt32(arrIp[1]) << 8;
                    ip24 += Convert.ToInt32(arrIp[2]);

                    IPInfo ipInfo = null;
                    // Ticks are 100 ns units, so dividing by 10,000 and then by 1,000 gives whole
                    // seconds.
                    long lTimeNow = DateTime.Now.Ticks / 10000L / 1000L;
                    if (!DictIpInfo.TryGetValue(ip24, out ipInfo) || ipInfo == null)
                    {
                        ipInfo = new IPInfo() { lTime = lTimeNow, nCount = 1 };
                        DictIpInfo[ip24] = ipInfo;
                        return true;
                    }

                    ipInfo.nCount++;

                    // Within the first second of a window up to 10 hits are allowed, and the 11th
                    // and later are refused.
                    if (lTimeNow - ipInfo.lTime < 1)
                    {
                        if (ipInfo.nCount > 10)
                        {
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }
                    else if (lTimeNow - ipInfo.lTime > 60)
                    {
                        //封禁（nCount = 10000000）之后静默一分钟，或上一分钟不超过100次：重新计数
                        if (ipInfo.nCount > 100 && ipInfo.nCount <= 10000000)
                        {
                            // The count was already incremented above, so a banned network that
                            // stays quiet for a minute arrives with 10,000,001, falls outside this
                            // range and is reset by the else branch instead of being banned again.
                            ipInfo.lTime = lTimeNow;
                            ipInfo.nCount = 10000000;
                            return false;
                        }
                        else
                        {
                            ipInfo.lTime = lTimeNow;
                            ipInfo.nCount = 1;
                            return true;
                        }

                    }
                    else
                    {
                        // Between 1 and 60 s the integer average rate is checked: 300 hits after
                        // 20 s gives 15 and is refused, while 200 gives 10 and passes. Resetting
                        // only the start time keeps the count high, so following requests keep
                        // failing until the network goes quiet.
                        if (ipInfo.nCount / (lTimeNow - ipInfo.lTime) > 10)
                        {
                            ipInfo.lTime = lTimeNow;
                            return false;
                        }
                        else
                        {
                            return true;
                        }
                    }

                }
                catch (Exception ex)
                {
                    LogManager.WriteLog(LogTypes.SidInfo, "err：" + ex.Message);

                    // A failure lets the login through instead of blocking it.
                    return true;
                }
            }
        }
    }
}
