/*
 * Checks local network state through System.Net.NetworkInformation: whether any TCP listener
 * already holds a port, and which unicast addresses the interfaces carry for one address family.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace BasicTool
{
    /// <summary>
    /// 网络工具
    /// </summary>
    public static class WebTool
    {
        /// <summary>
        /// 本机是否已有 TCP 监听占用该端口
        /// </summary>
        public static bool PortInUse(int port)
        {
            return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners().Any(p => p.Port == port);
        }

        /// <summary>
        /// 本机该地址族（AddressFamily 名称，如 "InterNetwork"）的地址
        /// </summary>
        public static List<string> GetIpAddress(string family)
        {
            // The family is matched against the enum member's name as text, so "InterNetwork"
            // gives IPv4 addresses, "InterNetworkV6" gives IPv6, and an unknown name gives an
            // empty list.
            return NetworkInterface.GetAllNetworkInterfaces()
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Where(a => a.Address.AddressFamily.ToString() == family)
                .Select(a => a.Address.ToString())
                .ToList();
        }
    }
}
