/*
 * IPv4 helpers: finding the public address through web lookup services, listing local Ethernet
 * addresses, and testing for private ranges. Each query method downloads a response, takes the
 * first dotted quad matched by regex, and retries up to five times while swallowing errors. The V2
 * variants fall back to QueryInternetIp when their own service keeps failing. IsInnerIp turns
 * addresses into numbers with Ip2Ulong and compares them against the three private blocks.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace CyneVik;

public class IpUtil
{
    /// <summary>
    /// 获取网络IP、
    /// </summary>
    /// <returns></returns>
    public static string QueryInternetIp()
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                var client = new MyWebClient(5);
                var resultStr = client.DownloadString("https://ip.tool.lu");
                // The pattern checks only four groups of one to three digits, not octet ranges.
                // The first match in the response is taken.
                var match = Regex.Match(resultStr, @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }

                // If the first response contains no address, a second service is tried within the
                // same attempt. A thrown error skips the second service and starts the next
                // attempt.
                resultStr = client.DownloadString("https://ip.cn/api/index?ip=&type=0");
                match = Regex.Match(resultStr, @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // Reached after five attempts without a match.
        return string.Empty;
    }

    public static string QueryInternetIpV2()
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                var client = new MyWebClient(5);
                // The current tick count in the query string makes each request URL distinct.
                var resultStr = client.DownloadString($"http://ipquery.example/api/client/getip?time={DateTime.Now.Ticks}");
                var match = Regex.Match(resultStr, @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // After five failures, this method hands off to QueryInternetIp, which may make up to five
        // more attempts of its own.
        return QueryInternetIp();
    }

    public static async Task<string> QueryInternetIpV2Async()
    {
        for (int i = 0; i < 5; i++)
        {
            try
            {
                var client = new MyWebClient(5);
                var resultStr = await client.DownloadStringTaskAsync(new Uri($"http://ipquery.example/api/client/getip?time={DateTime.Now.Ticks}"));
                var match = Regex.Match(resultStr, @"(\d{1,3}\.\d{1,3}\.\d{1,3}\.\d{1,3})");
                if (match.Success)
                {
                    return match.Groups[1].Value;
                }
            }
            catch (Exception ex)
            {
            }
        }

        // The fallback is the synchronous QueryInternetIp, so this part blocks the calling thread.
        return QueryInternetIp();
    }

    /// <summary>
    /// 检验是否是内网IP
    /// </summary>
    /// <param name="ip"></param>
    /// <returns></returns>
    public static bool IsInnerIp(string ip)
    {
        ulong num = Ip2Ulong(ip);

        var classABegin = Ip2Ulong("10.0.0.0");
        var classAEnd = Ip2Ulong("10.255.255.255");

        var classBBegin = Ip2Ulong("172.16.0.0");
        var classBEnd = Ip2Ulong("172.31.255.255");

        var classCBegin = Ip2Ulong("192.168.0.0");
        var classCEnd = Ip2Ulong("192.168.255.255");

        return IsInner(num, classABegin, classAEnd) || IsInner(num, classBBegin, classBEnd) ||
               IsInner(num, classCBegin, classCEnd) || ip.Equals("127.0.0.1");
    }

    /// <summary>
    /// 获取IPV4地址列表
    /// </summary>
    /// <returns></returns>
    public static System.Collections.Generic.List<string> GetIpV4()
    {
        System.Collections.Generic.List<string> ips = new System.Collections.Generic.List<string>();

        NetworkInterface[] interfaces = NetworkInterface.GetAllNetworkInterfaces();
        foreach (NetworkInterface netInterface in interfaces)
        {
            // Only adapters of type Ethernet are scanned, so wireless and loopback adapters are
            // skipped. Operational status is not checked, so adapters that are down still
            // contribute addresses.
            if (netInterface.NetworkInterfaceType == NetworkInterfaceType.Ethernet)
            {
                IPInterfaceProperties ipProps = netInterface.GetIPProperties();

                UnicastIPAddressInformationCollection IpAddrColl = ipProps.UnicastAddresses;

                foreach (UnicastIPAddressInformation IpAddr in IpAddrColl)
                {
                    if (IpAddr.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    {
                        ips.Add(IpAddr.Address.ToString());
                    }
                }
            }
        }

        return ips;
    }

    public static ulong Ip2Ulong(string ip)
    {
        //point->ulong
        //将127.0.0.1形式的IP地址转换为System.UInt32
        var bytes = IPAddress.Parse(ip).GetAddressBytes();
        ulong result = 0;
        foreach (var t in bytes)
        {
            result <<= 8;
            result |= t;
        }

        return result;
    }

    /// <summary>
    /// 判断当前ip地址是否在某个范围类
    /// </summary>
    /// <param name="userIp"></param>
    /// <param name="begin"></param>
    /// <param name="end"></param>
    /// <returns></returns>
    public static bool IsInner(ulong userIp, ulong begin, ulong end)
    {
        // Both bounds are inclusive.
        return userIp >= begin && userIp <= end;
    }
}
